/*
 * Backs a geo resources panel for one account, profile, profile revision and settings, all
 * captured from the main model's state at construction. Actions run only while the live state
 * still matches that capture. Each request goes through ExecuteAsync to the main model, one at a
 * time, and the resulting geo snapshot is then copied into display. Changed listens to the main
 * model: it refreshes display, or, once the scope differs, marks the panel invalid and cancels any
 * running request. After Dispose, the text properties read empty and Notify raises nothing.
 */
using System.ComponentModel;
using System.Globalization;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Shared;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.ViewModels;

internal sealed class GeoResourcesViewModel : INotifyPropertyChanged, IDisposable
{
	private readonly MainViewModel model;
	private readonly string account;
	private readonly string profile;
	private readonly string profileRevision;
	private readonly ClientSettings settings;
	private readonly CancellationTokenSource lifetime = new();
	private GeoResourceSnapshot? display;
	private bool pending;
	private bool closed;
	private bool invalid;
	private string? error;

	internal GeoResourcesViewModel(MainViewModel model)
	{
		this.model = model;
		var state = model.State;
		account = state.AutomationAccountIdentity;
		profile = state.ProfileId;
		// A profile missing from the list yields "". ScopeCurrent compares the same way, so the
		// scope stays current as long as the profile stays missing.
		profileRevision = state.Profiles.FirstOrDefault(value => value.Id == profile)?.Revision ?? "";
		settings = state.Settings;
		display = state.GeoResources;
		model.PropertyChanged += Changed;
	}

	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// Once invalid, the shared busy flag no longer counts; only this panel's own pending request
	/// does.
	/// </summary>
	public bool IsBusy => pending || (!invalid && model.State.GeoResourcesBusy);
	public bool CanManage => !closed && !invalid && !IsBusy && ScopeCurrent() && model.CanOpenGeoResources;
	public bool CanChange => CanManage && display is not null && !display.MetadataInvalid;
	/// <summary>
	/// Invalid metadata allows only a full reset, while CanChange requires valid metadata, so at
	/// most one of the two is true.
	/// </summary>
	public bool CanResetAll => CanManage && display is not null && display.MetadataInvalid;
	public bool MetadataInvalid => !invalid && display?.MetadataInvalid == true;
	public string Revision => display?.Revision ?? "";
	public string? Error => invalid ? T("messages.geoResourceChanged") : error;
	public string Status => invalid || closed ? "" : pending ? T("geoResources.busy") :
		ClientStateDisplay.Geo(model.State.GeoResourceStatus);
	public string Warnings => invalid || closed ? "" :
		string.Join(Environment.NewLine, display?.Warnings ?? []);
	/// <summary>
	/// Rows is rebuilt on every read, one row per distinct enum value. Title throws for any kind it
	/// has no case for.
	/// </summary>
	public IReadOnlyList<GeoResourceRow> Rows => Enum.GetValues<GeoResourceKind>().Distinct().Select(kind =>
	{
		var title = Title(kind);
		GeoResourceSelection? selection = invalid || closed ? null : display?.Selections
			.FirstOrDefault(value => value.Kind == kind);
		if (selection is null)
			return new GeoResourceRow(kind, title, false,
				invalid || closed ? ""
					: display is null ? T("geoResources.unavailable") :
						display.MetadataInvalid ? T("geoResources.cacheReset") :
							kind switch
							{
								GeoResourceKind.Categories => T("geoResources.defaultCategories"),
								GeoResourceKind.Merchants => T("geoResources.defaultMerchants"),
								_ => T("geoResources.retainedGrid")
							},
				"", "");
		// For example, 524288 bytes gives "512.0 KiB" and 3145728 gives "3.0 MiB". Invariant
		// culture keeps the decimal point as '.' whatever the UI culture is.
		var size = selection.Size < 1024 * 1024
			? string.Create(CultureInfo.InvariantCulture, $"{selection.Size / 1024d:F1} KiB")
			: string.Create(CultureInfo.InvariantCulture, $"{selection.Size / 1048576d:F1} MiB");
		// A source key from the fixed set, including "", is shown as is after the prefix. Any
		// other key is replaced by the channel label.
		var source = selection.Origin == GeoResourceOrigin.DefaultRemote
			? T("geoResources.default") + (selection.SourceKey is "" or "data-v1.json.gz" or "shops_v1.json.gz"
				or "business_map_fb180755850eae7c.json.gz" ? selection.SourceKey : T("geoResources.channel"))
			: selection.Origin == GeoResourceOrigin.Remote
				? T("geoResources.remote") + (selection.SourceKey is "" or "data-v1.json.gz" or "shops_v1.json.gz"
					or "business_map_fb180755850eae7c.json.gz" ? selection.SourceKey : T("geoResources.channel"))
				: ClientStateDisplay.SourceName(selection.SourceName);
		// Every origin other than DefaultRemote counts as an override, which UseDefaultAsync
		// requires before it acts.
		return new GeoResourceRow(kind, title, selection.Origin != GeoResourceOrigin.DefaultRemote,
			$"{source} · {selection.Format.ToString().ToUpperInvariant()} · {size}",
			$"SHA-256 {selection.Sha256}",
			F("messages.geoResourceCategories", selection.Categories.Count, string.Join(", ", selection.Categories.Take(12)),
				selection.Categories.Count > 12 ? "…" : ""));
	}).ToArray();

	internal static string Title(GeoResourceKind kind) => kind switch
	{
		GeoResourceKind.Categories => T("geoResources.categories"),
		GeoResourceKind.Merchants => T("geoResources.merchants"),
		GeoResourceKind.Grid2D => T("geoResources.grid"),
		_ => throw new ArgumentOutOfRangeException(nameof(kind))
	};
	internal Task LoadAsync() => CanManage ? ExecuteAsync(Request(ClientAction.LoadGeoResources)) : Task.CompletedTask;
	internal Task ImportAsync(GeoResourceKind kind, string? path, string expectedRevision)
	{
		if (path is null || closed || invalid) return Task.CompletedTask;
		// An import against a revision the user no longer sees is refused locally with the changed
		// message instead of being sent.
		if (!CanChange || !StringComparer.Ordinal.Equals(Revision, expectedRevision))
		{
			error = T("messages.geoResourceChanged");
			Notify();
			return Task.CompletedTask;
		}
		return ExecuteAsync(Request(ClientAction.ImportGeoResource) with
		{
			GeoResourceKind = kind,
			Text = path,
			ExpectedGeoRevision = expectedRevision
		});
	}
	internal Task UseDefaultAsync(GeoResourceKind kind) => CanChange && Rows.Any(value => value.Kind == kind && value.HasOverride) ? ExecuteAsync(Request(ClientAction.UseDefaultGeoResource) with { GeoResourceKind = kind }) : Task.CompletedTask;
	internal Task ResetAllAsync() => CanResetAll ? ExecuteAsync(Request(ClientAction.ResetGeoResources)) : Task.CompletedTask;
	/// <summary>
	/// Each request carries the captured scope and the revision currently displayed, so the main
	/// model can check them against its own state.
	/// </summary>
	private ClientRequest Request(ClientAction action) => new(action)
	{
		Id = profile,
		ExpectedAccountIdentity = account,
		ExpectedProfileRevision = profileRevision,
		ExpectedGeoRevision = Revision,
		Settings = settings
	};
	private bool ScopeCurrent()
	{
		var model = this.model.State;
		return model.AutomationAccountIdentity == account && model.ProfileId == profile
			&& model.Settings == settings
			&& (model.Profiles.FirstOrDefault(value => value.Id == profile)?.Revision ?? "") == profileRevision;
	}
	private async Task ExecuteAsync(ClientRequest request)
	{
		// Checked again here because the caller's check may be stale. The pending flag keeps it to
		// one request at a time.
		if (closed || invalid || pending || !ScopeCurrent()) return;
		pending = true;
		error = null;
		Notify();
		try
		{
			await model.ExecuteGeoResourcesAsync(request, lifetime.Token).ConfigureAwait(true);
		}
		catch (OperationCanceledException)
		{
			// Once the panel is invalid or closed, the error stays null, because Error then
			// reports the changed message or nothing.
			if (!closed && !invalid) error = T("geoResources.invalidated");
		}
		catch (Exception ex)
		{
			if (!closed && !invalid) error = ex.Message;
		}
		finally
		{
			pending = false;
			// The snapshot is taken only if the scope still matches, so data from another profile
			// or account is never shown.
			if (!closed && !invalid && ScopeCurrent()) display = model.State.GeoResources;
			Notify();
		}
	}
	private void Changed(object? sender, PropertyChangedEventArgs args)
	{
		if (closed) return;
		// Invalid is sticky. Even if the state later matches the scope again, the panel stays
		// invalid until it is recreated.
		if (!ScopeCurrent())
		{
			if (!invalid)
			{
				invalid = true;
				display = null;
				error = null;
				lifetime.Cancel();
			}
		}
		else if (!invalid)
		{
			display = model.State.GeoResources;
		}
		Notify();
	}
	private void Notify()
	{
		// A null property name tells bindings that every property may have changed.
		if (!closed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
	}
	public void Dispose()
	{
		// Repeated calls are no-ops, so the token source is cancelled and disposed only once.
		if (closed) return;
		closed = true;
		model.PropertyChanged -= Changed;
		lifetime.Cancel();
		lifetime.Dispose();
		display = null;
	}
}
