using Microsoft.Windows.AppNotifications;

namespace Dordator.Client.Runtime;

/// <summary>
/// Script notifications through the Windows App SDK's app notifications. Registration ties this
/// executable to the notification center; permanent unregistration removes every notification and
/// the registration itself.
/// </summary>
internal sealed partial class WindowsScriptNotificationPlatform : IAsyncDisposable
{
    private readonly string directory;
    private bool registered;

    internal WindowsScriptNotificationPlatform(string directory) => this.directory = Path.GetFullPath(directory);

    /// <summary>Loads the runtime and connects to the notification center; with <paramref name="register"/> it also registers for activations.</summary>
    internal Task InitializeAsync(bool register)
    {
        ManualWindowsAppRuntime.TryInitialize();
        if (register && !registered)
        {
            AppNotificationManager.Default.Register();
            registered = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>Removes this client's notifications and its registration for good.</summary>
    internal async Task UnregisterPermanentlyAsync()
    {
        await AppNotificationManager.Default.RemoveAllAsync();
        AppNotificationManager.Default.UnregisterAll();
        registered = false;
    }

    public ValueTask DisposeAsync()
    {
        if (registered) AppNotificationManager.Default.Unregister();
        registered = false;
        return ValueTask.CompletedTask;
    }
}
