/*
 * Shows the app's tray icon through a hidden native window: Start creates the handle and registers
 * the icon, and WndProc turns tray callbacks into the open action or the context menu.
 * Registration goes through Dordator.Shared.DesktopTrayIcon.Notify. When the launch asks for it or
 * direct registration fails, a DesktopTraySession starts, and after that its Update can take over
 * later updates. Each attempt is reported to recordRegistration, whose first argument is true only
 * for the session path. A taskbar-created broadcast repeats registration, and Dispose removes the
 * icon before destroying the handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dordator.Client.UI;

namespace Dordator.Client;

internal sealed class TrayWindow : NativeWindow, IDisposable
{
    private readonly int taskbarCreated;
    private Action open;
    private Action<bool, bool> recordRegistration;
    private Icon? icon;
    private ContextMenuStrip? menu;
    private string tooltip;
    private const int LeftButtonDown = 0x0201;
    private const int RightButtonUp = 0x0205;
    private const int TrayCallbackMessage = 0x8001;
    /// <summary>
    /// Incremented on every registration attempt and passed to the session frame, so each
    /// re-registration carries a new number.
    /// </summary>
    private int taskbarGeneration;
    private DesktopTraySession? desktop;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegisterWindowMessageW(string name);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool PostMessageW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    public TrayWindow(Action open, Action<bool, bool> recordRegistration)
    {
        this.open = open;
        this.recordRegistration = recordRegistration;
        taskbarCreated = RegisterWindowMessageW(baa.dli.w());
        tooltip = baa.dli.r();
    }

    internal void Start(ContextMenuStrip contextMenu, bool desktopLaunch)
    {
        menu = contextMenu;
        // Falls back to a clone of the generic application icon, so Dispose can free it like an
        // extracted one.
        icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? (Icon)SystemIcons.Application.Clone();
        // ExStyle 0x80 is the tool-window style, which keeps this hidden window off the taskbar
        // and Alt+Tab.
        CreateHandle(new CreateParams
        {
            Caption = baa.dli.X(),
            ExStyle = 0x00000080
        });
        menu.Closed += OnMenuClosed;
        RegisterIcon(desktopLaunch);
    }

    internal void SetTooltip(string value)
    {
        if (value.Length > 127)
        {
            // Keeps at most 127 characters without splitting a surrogate pair: if index 126 is a
            // high surrogate, only 126 are kept.
            value = value[..(char.IsHighSurrogate(value[126]) ? 126 : 127)];
        }

        if (tooltip == value)
        {
            return;
        }

        tooltip = value;
        // Before Start there is no handle, so only the stored text changes and registration picks
        // it up later.
        if (Handle == 0)
        {
            return;
        }

        if (desktop?.Update() == true)
        {
            return;
        }

        Dordator.Shared.DesktopTrayIcon.Notify(1, Handle, icon!.Handle, tooltip);
    }

    private void RegisterIcon(bool desktopLaunch = false)
    {
        taskbarGeneration++;
        if (desktop?.Update() == true)
        {
            return;
        }

        bool registered = Dordator.Shared.DesktopTrayIcon.Notify(0, Handle, icon!.Handle, tooltip);
        recordRegistration(false, registered);
        // The session is created at most once; later taskbar restarts reuse it.
        if (desktop == null && (desktopLaunch || !registered))
        {
            desktop = new DesktopTraySession(
                () => Dordator.Shared.DesktopTrayIcon.Frame(Handle, taskbarGeneration, tooltip),
                success => recordRegistration(true, success));
            desktop.ListenAsync();
        }
    }

    protected override void WndProc(ref Message message)
    {
        // The menu check ignores the broadcast until Start has finished.
        if (taskbarCreated != 0 && message.Msg == taskbarCreated && Handle != 0 && menu != null)
        {
            RegisterIcon();
            return;
        }

        if (message.Msg == TrayCallbackMessage && message.WParam == 1)
        {
            if (message.LParam == LeftButtonDown)
            {
                open();
            }
            else if (message.LParam == RightButtonUp)
            {
                ShowMenu();
            }
            return;
        }

        base.WndProc(ref message);
    }

    private void ShowMenu()
    {
        if (menu == null || menu.Visible)
        {
            return;
        }

        // The window must be in the foreground for the menu to close when the user clicks
        // elsewhere.
        SetForegroundWindow(Handle);
        menu.Show(Cursor.Position, ToolStripDropDownDirection.AboveLeft);
    }

    private void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
    {
        // Posts message 0 to this window so it processes a message after the menu closes.
        PostMessageW(Handle, 0, IntPtr.Zero, IntPtr.Zero);
    }

    public void Dispose()
    {
        if (menu != null)
        {
            menu.Closed -= OnMenuClosed;
        }

        menu = null;
        desktop?.Dispose();
        desktop = null;
        // The icon is removed while the handle is still valid, and the icon itself is disposed
        // last.
        if (Handle != 0)
        {
            Dordator.Shared.DesktopTrayIcon.Notify(2, Handle, IntPtr.Zero, baa.dli.x());
            DestroyHandle();
        }
        icon?.Dispose();
        icon = null;
    }
}
