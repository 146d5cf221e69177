/*
 * Holds the window's shared state and declares the user32 calls that read a window's DPI,
 * rectangle and monitor and that move or resize it. The fields are plain flags, handles and
 * pending operations. Other parts of the partial class set and test them. CanUseAccountPage and
 * SameIdentity derive answers from that state.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client;

// The window's state that its parts read and write: each field has the type its assignments give it.
public partial class MainWindow : Window
{
    /// <summary>
    /// Both fields are readonly, so they are assigned only during construction, and every part of
    /// the window works with the same instances.
    /// </summary>
    private readonly MainViewModel model;
    private readonly QuickStartGuide quickStart;
    private bool initializing;
    /// <summary>
    /// CanUseAccountPage requires initialized to be true and windowClosed to be false, so an
    /// account page counts as usable only between initialization and closing.
    /// </summary>
    private bool initialized;
    private bool windowClosed;
    private bool movingWindow;
    private HwndSource? windowSource;
    private DispatcherOperation? windowFitOperation;
    private ProxyRecoveryWindow? proxyRecoveryWindow;
    private CancellationTokenSource? loginCancellation;
    private bool accountPageLoadPending;
    private RoutingRulesEditor? routingRulesEditor;
    private RoutingRulesEditor? configurationTransformsEditor;
    /// <summary>
    /// Null means no scope is recorded. Otherwise the tuple holds the account, profile and revision
    /// as three separate strings.
    /// </summary>
    private (string Account, string Profile, string Revision)? routingEditorScope;
    private bool loadingRoutingEditor;
    private RewriteSettingsEditor? rewriteSettingsEditor;
    private string? rewriteEditorAccount;
    private bool inboundSavePending;
    private bool geoSavePending;
    private bool textSavePending;
    private bool savingInlineSettings;
    private bool settingsFlushPending;
    private bool settingsFlushSaveTimerHeld;
    private bool settingsSaveFailed;
    private bool applyingSettings;
    private bool synchronizingTextSettings;
    private ClientSettings? textSettingsBaseline;
    /// <summary>
    /// The tuple has the same shape as routingEditorScope but its elements are unnamed, so they are
    /// read by position.
    /// </summary>
    private (string, string, string)? textSettingsScope;
    /// <summary>
    /// The task's bool result is the only outcome kept. Null means no write is held.
    /// </summary>
    private Task<bool>? textSettingsWrite;
    private bool updatingCommerce;
    private string? purchaseAccount;
    private string? purchaseIdentity;
    private int purchaseNavigationRevision;
    private PurchaseDetailsView? purchaseDetails;
    private bool purchaseLifecycleInitialized;
    private bool websiteReturnRefreshing;
    private bool websiteReturnLeft;
    private string? websiteReturnIdentity;
    private bool startupSynchronized;
    private bool workspaceWasVisible;
    private string? securityAccount;

    /// <summary>
    /// A page of the account's handlers is shown and takes input, as CanUsePurchasePage for page 3:
    /// the invitations (page 4), the account (5) or the connections (6).
    /// </summary>
    private bool CanUseAccountPage =>
        initialized && !windowClosed && IsVisible && !HasBlockingModal && model.SelectedPage is 4 or 5 or 6;

    /// <summary>An account identity or email still matches the one an operation began with.</summary>
    private static bool SameIdentity(string? expected, string? current) =>
        expected is not null && string.Equals(expected, current, StringComparison.Ordinal);

    /// <summary>
    /// ExactSpelling makes the runtime bind to the export with exactly this name and add no A or W
    /// suffix. This is why the monitor call below is written as GetMonitorInfoW.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool IsWindowEnabled(IntPtr window);

    /// <summary>
    /// The Win32 call returns the window's dots per inch, where 96 is 100% scaling. For example,
    /// 144 means 150%.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetDpiForWindow(IntPtr window);

    /// <summary>
    /// The Win32 call fills the rectangle with the window's bounds in screen coordinates and
    /// returns false on failure.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetWindowRect(IntPtr window, out WindowRect rect);

    /// <summary>
    /// The after argument is the window to place this one behind in z-order. The flags select which
    /// of position, size and z-order the call actually changes.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// The flags tell Windows which monitor to return, or whether to return none, when the window
    /// lies on no monitor.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    /// <summary>
    /// The Win32 call requires the structure's size field to be set before the call. It returns
    /// false if the monitor handle is invalid.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetMonitorInfoW(IntPtr monitor, ref WindowMonitorInfo information);
}
