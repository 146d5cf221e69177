using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Dordator.Client.Runtime;

/// <summary>
/// The notification center's platform: each record is shown as one app notification tagged with
/// the record's id, whose body and buttons activate the client with the record and an action.
/// </summary>
internal sealed partial class WindowsScriptNotificationPlatform : IScriptNotificationPlatform
{
    public ScriptNotificationSystemState SystemState { get; private set; }

    public Task RefreshAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        SystemState = !AppNotificationManager.IsSupported()
            ? ScriptNotificationSystemState.Unavailable
            : AppNotificationManager.Default.Setting switch
            {
                AppNotificationSetting.Enabled => ScriptNotificationSystemState.Enabled,
                AppNotificationSetting.DisabledForApplication or AppNotificationSetting.DisabledForUser =>
                    ScriptNotificationSystemState.DisabledByUser,
                AppNotificationSetting.DisabledByGroupPolicy or AppNotificationSetting.DisabledByManifest =>
                    ScriptNotificationSystemState.DisabledByPolicy,
                _ => ScriptNotificationSystemState.Unavailable,
            };
        return Task.CompletedTask;
    }

    public Task ShowAsync(ScriptNotificationRecord record, string? localImagePath, DateTimeOffset? expiresAt, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var value = record.Event;
        var builder = Activation(new AppNotificationBuilder(), record.Id, ScriptNotificationAction.History)
            .AddText(value.Title)
            .AddText(string.IsNullOrEmpty(value.Subtitle) ? value.Body : value.Subtitle + Environment.NewLine + value.Body);
        if (!value.Sound) builder.MuteAudio();
        if (localImagePath is not null) builder.SetInlineImage(new Uri(Path.Combine(directory, localImagePath)));
        if (value.Text is not null) builder.AddButton(Button(value.Action ?? "Copy", record.Id, ScriptNotificationAction.Copy));
        if (value.Url is not null) builder.AddButton(Button(value.Action ?? "Open", record.Id, ScriptNotificationAction.OpenLink));
        if (value.MediaUrl is not null) builder.AddButton(Button("Media", record.Id, ScriptNotificationAction.ViewMedia));
        var notification = builder.BuildNotification();
        notification.Tag = record.Id.ToString("N");
        if (expiresAt is { } expiry) notification.Expiration = expiry;
        AppNotificationManager.Default.Show(notification);
        return Task.CompletedTask;
    }

    public async Task RemoveAsync(Guid id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await AppNotificationManager.Default.RemoveByTagAsync(id.ToString("N"));
    }

    public async Task RemoveAllAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await AppNotificationManager.Default.RemoveAllAsync();
    }

    /// <summary>The arguments the activation parser reads back: "id=…;action=…".</summary>
    private static AppNotificationBuilder Activation(AppNotificationBuilder builder, Guid id, ScriptNotificationAction action)
    {
        var activation = new ScriptNotificationActivation(id, action);
        return builder.AddArgument("id", id.ToString("D")).AddArgument("action", activation.ActionName);
    }

    private static AppNotificationButton Button(string content, Guid id, ScriptNotificationAction action) =>
        new AppNotificationButton(content).AddArgument("id", id.ToString("D"))
            .AddArgument("action", new ScriptNotificationActivation(id, action).ActionName);
}
