/*
 * Builds and wires a modal editor for one unmanaged profile: its name, subscription download
 * options, content, and an optional independent transform with a downloadable template, address,
 * direct-route flag and subscription override. The account identity, profile revision and settings
 * read at open form a snapshot. Model property changes, owner visibility changes, the download
 * handler and submit all compare against that snapshot, and they abandon the draft once it no
 * longer matches or editing is disallowed. These handlers share the flags `closed`, `saving`,
 * `invalid`, `completed` and `applyingDownload` and two cancellation sources, and each state
 * change ends in `UpdateEditorState`, which recomputes which controls are enabled. Submit
 * validates through `Draft`, sends an EditProfile request carrying the expected revision and
 * identity, and then checks that `LastProfileEdit` really belongs to this edit.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Threading;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;
internal static class ProfileEditorWindow
{
    internal static FormDialog CreateDialog(Window owner, MainViewModel model, ProfileItem profile, Func<string, CancellationToken, Task<string>>? downloadTemplate = null, int selectedTab = 0)
    {
        // These snapshot values are what every later check compares against, so an account switch
        // or a concurrent profile change makes the open draft stale.
        string identity = model.State.AutomationAccountIdentity, originalRevision = profile.Revision;
        // The settings snapshot is both sent with the request and compared in `Unchanged`, so a
        // settings change made elsewhere invalidates the draft.
        var originalSettings = model.State.Settings;
        var form = new FormDialog(owner, AutomationElementIds.ProfileEditor, string.Empty, AutomationElementIds.ProfileEditorSubmit) { Width = 850 };
        form.AddText(AutomationElementIds.ProfileNameField, AutomationElementIds.ProfileName,
            profile.Name, false, false, 130);
        // The download options are shown only for subscription profiles, and they are read only
        // under the same `IsSubscription` test.
        var options = new SubscriptionDownloadFields(AutomationElementIds.ProfileDownloadOptions, profile.SubscriptionDownload) { Visibility = IsSubscription(profile) ? Visibility.Visible : Visibility.Collapsed };
        form.AddContent(options);
        var independent = L.WithText(new CheckBox
        {
            Name = AutomationElementIds.ProfileIndependent,
            Content = AutomationElementIds.ProfileIndependentHelp,
            IsChecked = profile.ProfileTransform != null,
            Margin = new Thickness(0, 8, 0, 6)
        }, ContentControl.ContentProperty, AutomationElementIds.ProfileIndependentHelp);
        // Its text is set later by `UpdateEditorState`, depending on whether the independent box
        // is checked.
        var explanation = Note(string.Empty);
        explanation.Name = AutomationElementIds.ProfileTransformExplanation;
        var expander = new Expander
        {
            Header = AutomationElementIds.ProfileTransformHeader, IsExpanded = profile.ProfileTransform != null || selectedTab > 0,
            Content = Panel(independent, explanation)
        };
        L.WithText(expander, HeaderedContentControl.HeaderProperty, AutomationElementIds.ProfileTransformHeader);
        form.AddContent(expander);
        var content = Editor(AutomationElementIds.ProfileContent, profile.Content ?? string.Empty);
        var template = Editor(AutomationElementIds.ProfileTransformContent,
            profile.ProfileTransform?.Content ?? originalSettings.TemplateContent);
        var overlay = Editor(AutomationElementIds.ProfileSubscriptionOverrideContent,
            profile.ProfileTransform?.SubscriptionOverride ?? string.Empty);
        var address = new TextBox
        {
            Name = AutomationElementIds.ProfileTransformAddress,
            Text = profile.ProfileTransform?.TemplateUrl ?? string.Empty, Margin = new Thickness(0, 6, 0, 6)
        };
        AutomationProperties.SetName(address, L.T(AutomationElementIds.ProfileTransformAddressName));
        var includeDirect = L.WithText(new CheckBox
        {
            Name = AutomationElementIds.ProfileTransformIncludeDirect,
            Content = AutomationElementIds.ProfileTransformIncludeDirectHelp,
            IsChecked = profile.ProfileTransform?.IncludeDirect ?? originalSettings.TemplateIncludeDirect,
            Margin = new Thickness(0, 8, 0, 8)
        }, ContentControl.ContentProperty, AutomationElementIds.ProfileTransformIncludeDirectHelp);
        var downloadButton = L.WithText(new Button
        {
            Name = AutomationElementIds.ProfileTransformDownload,
            Content = AutomationElementIds.ProfileTransformDownloadText,
            Margin = new Thickness(0, 0, 10, 0)
        }, ContentControl.ContentProperty, AutomationElementIds.ProfileTransformDownloadText);
        var cancelDownload = L.WithText(new Button
        {
            Name = AutomationElementIds.ProfileTransformCancelDownload,
            Content = AutomationElementIds.ProfileTransformCancelDownloadText, IsEnabled = false
        }, ContentControl.ContentProperty, AutomationElementIds.ProfileTransformCancelDownloadText);
        var downloadPanel = new StackPanel { Orientation = Orientation.Horizontal };
        downloadPanel.Children.Add(downloadButton);
        downloadPanel.Children.Add(cancelDownload);
        var downloadStatus = Note(string.Empty); downloadStatus.Name = AutomationElementIds.ProfileTransformStatus;
        var templatePanel = Panel(ContextHelp.Label(AutomationElementIds.ProfileTransformAddressHelp,
            AutomationElementIds.ProfileTransformAddressHelpText), address, downloadPanel, includeDirect, template, downloadStatus);
        var overlayPanel = Panel(ContextHelp.Label(AutomationElementIds.ProfileSubscriptionOverride,
            AutomationElementIds.ProfileSubscriptionOverrideHelpText), overlay);
        var tabs = new TabControl { Name = AutomationElementIds.ProfileEditorTabs, Margin = new Thickness(0, 10, 0, 10) };
        tabs.Items.Add(L.WithText(new TabItem
        {
            Header = AutomationElementIds.ProfileEditorContentTab,
            Content = Panel(ContextHelp.Label(AutomationElementIds.ProfileContentHelp,
                IsSubscription(profile) ? AutomationElementIds.ProfileContentHelpRuntimeText : AutomationElementIds.ProfileContentHelpText), content)
        }, HeaderedContentControl.HeaderProperty, AutomationElementIds.ProfileEditorContentTab));
        tabs.Items.Add(L.WithText(new TabItem
        {
            Header = AutomationElementIds.ProfileEditorTransformTab, Content = templatePanel
        }, HeaderedContentControl.HeaderProperty, AutomationElementIds.ProfileEditorTransformTab));
        tabs.Items.Add(L.WithText(new TabItem
        {
            Header = AutomationElementIds.ProfileSubscriptionOverride, Content = overlayPanel
        }, HeaderedContentControl.HeaderProperty, AutomationElementIds.ProfileSubscriptionOverride));
        // Only three tabs exist, so out-of-range requests are pinned: 5 becomes 2 and -1 becomes
        // 0.
        tabs.SelectedIndex = Math.Clamp(selectedTab, 0, 2);
        form.AddContent(tabs);
        // Cancelled when the dialog closes or the owner is hidden or disabled; `ownerChanged` may
        // replace it with a fresh source once the owner returns.
        var lifetime = new CancellationTokenSource();
        // Non-null only while a template fetch is in flight; it is the guard against running two
        // downloads at once.
        CancellationTokenSource? download = null;
        bool closed = false;
        bool saving = false, invalid = false, completed = false, applyingDownload = false;
        // Counts template edits, so a download started before a user edit can tell that it must
        // not overwrite that edit.
        int templateRevision = 0;
        // While `applyingDownload` is set, loading the fetched text is not treated as a user edit
        // that cancels the download, but the revision counter still advances.
        template.TextChanged += delegate { templateRevision++; if (!applyingDownload) { download?.Cancel(); } };
        // A fetch already under way belongs to the old address, so any change to the address
        // cancels it.
        address.TextChanged += delegate { download?.Cancel(); UpdateEditorState(); };
        independent.Checked += delegate { UpdateEditorState(); };
        independent.Unchecked += delegate { download?.Cancel(); UpdateEditorState(); };
        cancelDownload.Click += delegate { download?.Cancel(); };
        downloadButton.Click += async delegate
        {
            // Only one fetch may run, and only while the draft is submittable and the transform is
            // independent.
            if (!Submittable() || !independent.IsChecked.GetValueOrDefault() || download != null) { return; }
            string url = address.Text; int revision = templateRevision;
            // Linking to `lifetime` means closing the dialog or hiding its owner also cancels this
            // fetch.
            download = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // `current` pins this attempt's source, because `download` may be cleared or replaced
            // before the await returns.
            CancellationTokenSource current = download; downloadStatus.Text = L.T(AutomationElementIds.ProfileTransformFetching); UpdateEditorState();
            try
            {
                // The injected downloader takes precedence; otherwise the fetch uses the
                // subscription options, the active mixed port and the model's routes. `WaitAsync`
                // ends the await on cancellation even if the task ignores the token.
                string result = await (downloadTemplate != null
                    ? downloadTemplate(url, current.Token)
                    : TemplateDownload.FetchAsync(url, IsSubscription(profile) ? options.Read() : null, current.Token, model.State.ActiveMixedPort, model.DownloadRoutes)).WaitAsync(current.Token);
                // A late result is dropped if anything moved since the start, for example the user
                // typed in the template (the revision differs), edited the address, or unchecked
                // independence.
                if (!Submittable() || current.IsCancellationRequested || !ReferenceEquals(download, current) || revision != templateRevision || address.Text != url || !independent.IsChecked.GetValueOrDefault()) { return; }
                applyingDownload = true;
                try { template.LoadDraft(result); } finally { applyingDownload = false; }
                downloadStatus.Text = L.T(AutomationElementIds.ProfileTransformDone);
            }
            catch (OperationCanceledException)
            {
                // Status is updated only while the dialog is shown and its snapshot still holds,
                // so an abandoned draft keeps its error text.
                if (IsVisibleDialog() && Unchanged()) { downloadStatus.Text = L.T(AutomationElementIds.ProfileTransformCancel); }
            }
            catch (Exception exception)
            {
                // An `InvalidDataException` carries a message meant for display; every other
                // failure gets the generic failure text.
                if (IsVisibleDialog() && Unchanged()) { downloadStatus.Text = exception is InvalidDataException ? exception.Message : L.T(AutomationElementIds.ProfileTransformFailed); }
            }
            finally
            {
                // Only the attempt that still owns `download` clears it, and the UI refresh is
                // skipped after close; each attempt disposes its own source.
                if (ReferenceEquals(download, current)) { download = null; if (!closed) { UpdateEditorState(); } }
                current.Dispose();
            }
        };
        form.OnSubmit = async dialog =>
        {
            // Once the save has finished, submit acts as a close: it returns whether the dialog is
            // still visible.
            if (completed) { return IsVisibleDialog(); }
            // Submitting while a download is in flight or the snapshot is stale shows the wait
            // message instead.
            if (!Submittable() || download != null)
            {
                if (IsVisibleDialog()) { dialog.SetError(L.T(AutomationElementIds.ProfileDraftWait)); }
                return false;
            }
            ProfileEditDraft draft;
            try
            {
                // The options are read only for subscription profiles; every other profile keeps
                // its existing download options.
                draft = Draft(profile, dialog.Value(AutomationElementIds.ProfileNameField), content.DraftText,
                    independent.IsChecked == true, template.DraftText, address.Text, includeDirect.IsChecked == true, overlay.DraftText, IsSubscription(profile) ? options.Read() : profile.SubscriptionDownload);
            }
            catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
            {
                dialog.SetError(exception.Message); return false;
            }
            // `prior` lets the code tell a fresh edit result from an earlier one, and disabling
            // close keeps the dialog open while saving.
            ProfileEditResult? prior = model.State.LastProfileEdit; saving = true; dialog.SetCloseEnabled(false); UpdateEditorState();
            try
            {
                // The expected revision and identity let the request be rejected if the profile or
                // account changed in the meantime.
                bool success = await model.RunAsync(new ClientRequest(ClientAction.EditProfile)
                {
                    Id = profile.Id, ExpectedProfileRevision = originalRevision, ExpectedAccountIdentity = identity,
                    Settings = originalSettings,
                    ProfileEdit = draft
                }, lifetime.Token);
                // If the dialog was hidden or the account switched during the await, the code
                // stops silently.
                if (!IsVisibleDialog() || !IsCurrentAccount()) { return false; }
                if (!success)
                {
                    // Runtime work may replace the profile and revision while the request is in flight. Only discard for conflicts.
                    if (!Unchanged() || !Editable(model, profile.Id)) { Abandon(false); }
                    else { dialog.SetError(model.Error ?? L.T(AutomationElementIds.ProfileDraftFailed)); }
                    return false;
                }
                var result = model.State.LastProfileEdit;
                // The result must be new and must match this profile, the original revision and
                // the account, and the profile's current revision must equal the saved one.
                // Otherwise the save is marked complete but unverified, and the buttons switch to
                // close labels.
                if (result == null || ReferenceEquals(prior, result) || result.ProfileId != profile.Id || result.PreviousRevision != originalRevision || result.AccountIdentity != identity || CurrentProfile()?.Revision != result.Revision)
                {
                    completed = true; dialog.SetSubmitLabel(AutomationElementIds.SaveClose); dialog.SetCloseLabel(AutomationElementIds.CloseDialog);
                    dialog.SetError(L.T(AutomationElementIds.ProfileDraftUnverified)); return false;
                }
                completed = true;
                // The dialog closes at once only when there are no warnings and the override was
                // either applied or left blank.
                if (result.Warnings.Length == 0 && (result.SubscriptionOverrideApplied || string.IsNullOrWhiteSpace(draft.Transform?.SubscriptionOverride))) { return true; }
                dialog.SetSubmitLabel(AutomationElementIds.SaveClose); dialog.SetCloseLabel(AutomationElementIds.CloseDialog);
                // Warnings are joined with the localized separator; with none, the only problem
                // left is an override that failed to apply.
                string warnings = result.Warnings.Length > 0 ? string.Join(L.ListSeparator, result.Warnings)
                    : L.T(AutomationElementIds.ProfileSubscriptionOverrideFailed);
                dialog.SetStatus(string.Concat(L.T(AutomationElementIds.ProfileDraftCompleted), warnings));
                return false;
            }
            finally { saving = false; if (!closed) { dialog.SetCloseEnabled(true); UpdateEditorState(); } }
        };
        // The order matters here: an account switch wipes the draft even during a save, a save in
        // progress defers the other checks, and a conflict on an unfinished edit abandons it
        // without wiping.
        PropertyChangedEventHandler changed = delegate
        {
            if (closed) { return; }
            if (!IsCurrentAccount()) { Abandon(true); return; }
            if (saving) { return; }
            if (!completed && (!Unchanged() || !Editable(model, profile.Id))) { Abandon(false); return; }
            UpdateEditorState();
        };
        // Hiding or disabling the owner cancels all work; when the owner is usable again and the
        // draft is still valid, a new lifetime source replaces the cancelled one.
        DependencyPropertyChangedEventHandler ownerChanged = delegate { if (!owner.IsVisible || !owner.IsEnabled) { download?.Cancel(); lifetime.Cancel(); } else if (!closed && !invalid && lifetime.IsCancellationRequested) { lifetime = new CancellationTokenSource(); } };
        model.PropertyChanged += changed; owner.IsVisibleChanged += ownerChanged; owner.IsEnabledChanged += ownerChanged;
        // Closing is refused while saving, unless the owner is gone or the dispatcher is shutting
        // down.
        form.Closing += delegate(object? _, System.ComponentModel.CancelEventArgs args) { if (saving && owner.IsVisible && owner.IsEnabled && !form.Dispatcher.HasShutdownStarted) { args.Cancel = true; } };
        // Unsubscribing here means model and owner events no longer reach this dialog after it
        // closes.
        form.Closed += delegate { closed = true; download?.Cancel(); lifetime.Cancel(); lifetime.Dispose(); model.PropertyChanged -= changed; owner.IsVisibleChanged -= ownerChanged; owner.IsEnabledChanged -= ownerChanged; };
        // A managed profile, one without content, one with an empty or stale revision, or one not
        // editable now opens already abandoned; only a managed profile also gets its fields
        // cleared.
        if (profile.IsManaged || profile.Content == null || CurrentProfile()?.Revision != originalRevision || originalRevision.Length == 0 || !Editable(model, profile.Id)) { Abandon(profile.IsManaged); } else { UpdateEditorState(); }
        return form;

        bool IsCurrentAccount() => model.State.AutomationAccountIdentity == identity;
        ProfileItem? CurrentProfile() => model.State.Profiles.FirstOrDefault(p => p.Id == profile.Id && !p.IsManaged);
        // The snapshot holds only while the account, the profile revision and the settings all
        // match their values at open.
        bool Unchanged() => IsCurrentAccount() && CurrentProfile()?.Revision == originalRevision && model.State.Settings == originalSettings;
        bool IsVisibleDialog() => !closed && form.IsVisible && owner.IsVisible && owner.IsEnabled;
        // Submittable combines visibility, flag state, model idleness, the snapshot and
        // `Editable`.
        bool Submittable() => IsVisibleDialog() && !invalid && !completed && !saving && !model.IsBusy && Unchanged() && Editable(model, profile.Id);
        // Recomputes every enabled state from the shared flags; the transform and override panels
        // need independence, and the download button also needs a non-blank address.
        void UpdateEditorState()
        {
            if (closed) { return; }
            bool enabled = !invalid && !completed && !saving;
            bool diagnostic = independent.IsChecked.GetValueOrDefault();
            explanation.Text = diagnostic ? L.T(AutomationElementIds.ProfileDraftHelp) : L.T(AutomationElementIds.ProfileTransformReference);
            independent.IsEnabled = enabled; tabs.IsEnabled = enabled; options.IsEnabled = enabled; form.SetFieldEnabled(AutomationElementIds.ProfileNameField, enabled);
            templatePanel.IsEnabled = enabled && diagnostic; overlayPanel.IsEnabled = enabled && diagnostic;
            downloadButton.IsEnabled = enabled && diagnostic && download == null && address.Text.Trim().Length > 0;
            cancelDownload.IsEnabled = download != null && !completed && !invalid;
            // After completion, submit stays enabled so that it can act as close.
            form.SetSubmitEnabled(completed || (enabled && download == null && Unchanged() && Editable(model, profile.Id)));
        }
        // Sets `invalid` for good, so the draft can never be submitted again; with `clear`, the
        // private drafts, address and name are also wiped.
        void Abandon(bool clear)
        {
            if (closed) { return; }
            invalid = true; download?.Cancel();
            if (clear)
            {
                lifetime.Cancel(); content.ClearPrivateDraft(); template.ClearPrivateDraft(); overlay.ClearPrivateDraft();
                address.Clear(); form.SetValue(AutomationElementIds.ProfileNameField, string.Empty);
                downloadStatus.Text = string.Empty;
            }
            UpdateEditorState();
            form.SetError(clear ? L.T(AutomationElementIds.ProfileDraftIdentity) : L.T(AutomationElementIds.ProfileDraftInvalid));
        }
    }
    /// <summary>
    /// A profile counts as a subscription if it is unmanaged and can refresh or comes from the
    /// subscription source.
    /// </summary>
    internal static bool IsSubscription(ProfileItem profile) => !profile.IsManaged && (profile.CanRefresh || profile.Source == AutomationElementIds.ProfileSubscription);
    /// <summary>
    /// Editing is blocked during connection changes, stop retries, recovery, portable recovery or
    /// folder sync, and also while this profile is the connected one.
    /// </summary>
    internal static bool Editable(MainViewModel model, string id) => !model.IsConnectionChanging && !model.NeedsStopRetry && !model.State.RecoveryWaiting && !model.State.PortableRecoveryRequired && !model.State.FolderSyncBusy &&
            !(model.State.ProfileId == id && model.State.Phase == ConnectionPhase.Connected);
    internal static ProfileEditDraft Draft(ProfileItem profile, string name, string content, bool independent,
        string template, string address, bool includeDirect, string overlay, SubscriptionDownloadOptions? options)
    {
        // Validation errors are thrown as `InvalidDataException`, which submit turns into an
        // on-dialog error.
        if (profile.IsManaged) { throw new InvalidDataException(L.T(AutomationElementIds.ProfileRuntimeTransferReadOnly)); }
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(content)) { throw new InvalidDataException(L.T(AutomationElementIds.ProfileDraftInvalidName)); }
        options?.Validate();
        string url = address.Trim(); Uri? parsed;
        if (independent && url.Length > 0 && (url.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\') || !Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme is not "http" and not "https" || parsed.Host.Length == 0 || parsed.UserInfo.Length != 0))
        { throw new InvalidDataException(L.T(AutomationElementIds.ProfileTransformAddressInvalid)); }
        // The transform is null unless independent, and a blank address is stored as null.
        return new ProfileEditDraft(name, content, independent ? new ProfileTransform
        {
            Content = template, TemplateUrl = url.Length == 0 ? null : url, IncludeDirect = includeDirect, SubscriptionOverride = overlay
        } : null, options);
    }
    /// <summary>
    /// `FindResource` throws if the application lacks the "WorkspaceDetailText" style.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Text = text, Style = (Style)System.Windows.Application.Current.FindResource("WorkspaceDetailText"),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
    };
    private static StackPanel Panel(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        foreach (var child in children) { panel.Children.Add(child); }
        return panel;
    }
    private static ConfigurationCodeEditor Editor(string name, string text)
    {
        var editor = new ConfigurationCodeEditor(name, text);
        // The accessible name is chosen by editor id; any id other than content or transform gets
        // the override name.
        AutomationProperties.SetName(editor, L.T(name == AutomationElementIds.ProfileContent
            ? AutomationElementIds.ProfileContentName : name == AutomationElementIds.ProfileTransformContent
                ? AutomationElementIds.ProfileTransformContentName : AutomationElementIds.ProfileSubscriptionOverrideName));
        return editor;
    }
}
