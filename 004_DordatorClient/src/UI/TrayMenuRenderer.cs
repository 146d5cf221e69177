/*
 * Paints tray context menus in a custom palette, with rounded window corners, a rounded hover
 * fill, a drawn check mark and drawn chevrons, and hands every drawing step to the system renderer
 * while Windows high contrast is on. Apply registers a drop-down and its nested drop-downs, sets
 * their font and colors, and clips each window to a rounded region that SizeChanged keeps in step
 * with the size. The registered menus are held in a set so the theme Changed event can recolor and
 * repaint them. Handlers are removed when a menu is disposed or the renderer is disposed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using FontStyle = System.Drawing.FontStyle;
using SystemColors = System.Drawing.SystemColors;

namespace Dordator.Client.UI;

/// <summary>Rendered menu palette synchronized with the embedded Beacon themes.</summary>
internal sealed class TrayMenuRenderer : ToolStripRenderer, IDisposable
{
    /// <summary>
    /// Each palette color is worked out again on every read, so painting after a theme switch picks
    /// up the new values without any cache; the literal is the light-mode value.
    /// </summary>
    private static Color Surface => ThemeColor(ThemeResourceKeys.Surface, Color.White);
    private static Color Ink => ThemeColor(ThemeResourceKeys.InkBrush, Color.FromArgb(32, 51, 56));
    private static Color Muted => ThemeColor(ThemeResourceKeys.MutedBrush, Color.FromArgb(119, 137, 144));
    private static Color Line => ThemeColor(ThemeResourceKeys.LineBrush, Color.FromArgb(227, 235, 237));
    private static Color Accent => ThemeColor(ThemeResourceKeys.AccentBrush, Color.FromArgb(8, 127, 139));
    private static Color Highlight => ThemeColor(ThemeResourceKeys.HighlightSurface, Color.FromArgb(231, 248, 249));

    /// <summary>
    /// Every drawing step is sent to this renderer while SystemInformation.HighContrast is true, so
    /// system colors and frames are used.
    /// </summary>
    private readonly ToolStripSystemRenderer highContrast = new();
    private readonly Font font = new(ClientTypography.Resolve(), 9.75f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>
    /// Drop-downs passed to Apply, including nested ones. Membership decides whether handlers are
    /// attached, so each menu is hooked once.
    /// </summary>
    private readonly HashSet<ToolStripDropDown> menus = [];

    internal TrayMenuRenderer() => ClientTheme.Instance.Changed += ThemeChanged;

    private static Color ThemeColor(string resource, Color light)
    {
        // In dark mode the brush is looked up in the WPF application resources. If there is no
        // current WPF application, the key is missing or the resource is not a SolidColorBrush,
        // the light default is returned; alpha and channels are copied into a GDI+ color.
        if (ClientTheme.Instance.IsDark &&
            System.Windows.Application.Current?.TryFindResource(resource) is System.Windows.Media.SolidColorBrush brush)
        {
            var color = brush.Color;
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }
        return light;
    }

    private void ThemeChanged(object? sender, EventArgs args)
    {
        foreach (var menu in menus)
        {
            menu.BackColor = SystemInformation.HighContrast ? SystemColors.Menu : Surface;
            menu.ForeColor = SystemInformation.HighContrast ? SystemColors.MenuText : Ink;
            // Invalidate(true) also repaints child controls, so the items redraw in the new
            // palette.
            menu.Invalidate(true);
        }
    }


    internal void Apply(ToolStripDropDown menu)
    {
        // HashSet.Add returns false for a menu already registered, so calling Apply again does not
        // subscribe twice, while the styling below still runs again.
        if (menus.Add(menu))
        {
            menu.SizeChanged += SizeChanged;
            menu.Disposed += MenuDisposed;
        }
        menu.Renderer = this;
        menu.Font = font;
        menu.BackColor = SystemInformation.HighContrast ? SystemColors.Menu : Surface;
        menu.ForeColor = SystemInformation.HighContrast ? SystemColors.MenuText : Ink;
        if (menu is ToolStripDropDownMenu dropDown)
        {
            dropDown.ShowImageMargin = false;
            // The check margin stays on so checked items get an image rectangle for
            // OnRenderItemCheck to draw in.
            dropDown.ShowCheckMargin = true;
        }
        foreach (var item in menu.Items)
        {
            // Recursion gives submenus the same renderer, font and tracking; only submenus present
            // at this moment are covered.
            if (item is ToolStripMenuItem { HasDropDownItems: true } nested) Apply(nested.DropDown);
        }
        UpdateRegion(menu);
    }


    private void SizeChanged(object? sender, EventArgs args)
    {
        if (sender is ToolStripDropDown menu) UpdateRegion(menu);
    }

    private void MenuDisposed(object? sender, EventArgs args)
    {
        if (sender is not ToolStripDropDown menu) return;
        menu.SizeChanged -= SizeChanged;
        menu.Disposed -= MenuDisposed;
        menus.Remove(menu);
    }


    private static void UpdateRegion(ToolStripDropDown menu)
    {
        // A menu with no size yet is skipped; SizeChanged calls this again once it has one.
        if (menu.Width <= 0 || menu.Height <= 0) return;
        var old = menu.Region;
        // High contrast removes the clip to keep the square system frame. Otherwise the corner
        // radius scales with DPI, e.g. 11 × 144 / 96 = 16.5 px at 144 DPI. The old region is
        // disposed only after the new one is assigned.
        if (SystemInformation.HighContrast) menu.Region = null;
        else using (var path = Rounded(new RectangleF(0f, 0f, menu.Width, menu.Height),
            11f * menu.DeviceDpi / 96f))
        {
            menu.Region = new Region(path);
        }
        old?.Dispose();
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (SystemInformation.HighContrast) { highContrast.DrawToolStripBackground(e); return; }
        e.Graphics.Clear(Surface);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (SystemInformation.HighContrast) { highContrast.DrawToolStripBorder(e); return; }
        // At 96 DPI the scale is 1 and the bounds are (0.5, 0.5, W−1, H−1), so the stroke lies
        // inside the clipped window, and the radius of 10 keeps the curve just inside the region's
        // 11.
        var scale = e.Graphics.DpiX / 96f;
        var bounds = new RectangleF(0.5f * scale, 0.5f * scale, e.ToolStrip.Width - scale,
            e.ToolStrip.Height - scale);
        using var path = Rounded(bounds, 10f * scale);
        using var border = new Pen(Line, scale);
        // Save and Restore keep anti-aliasing from carrying over into later drawing on the same
        // Graphics.
        var state = e.Graphics.Save();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(border, path);
        e.Graphics.Restore(state);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // Outside high contrast nothing is drawn here, so the cleared surface shows through.
        if (SystemInformation.HighContrast) highContrast.DrawImageMargin(e);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (SystemInformation.HighContrast) { highContrast.DrawMenuItemBackground(e); return; }
        // Disabled items, and items neither hovered nor pressed, get no fill; the background is
        // already cleared.
        if (!e.Item.Enabled || (!e.Item.Selected && !e.Item.Pressed)) return;
        var scale = e.Graphics.DpiX / 96f;
        // The fill is inset by 2 scaled px on each side and uses a 7 px corner.
        using var path = Rounded(new RectangleF(2 * scale, 0f, e.Item.Width - 4 * scale, e.Item.Height),
            7f * scale);
        using var brush = new SolidBrush(Highlight);
        var state = e.Graphics.Save();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(brush, path);
        e.Graphics.Restore(state);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        if (SystemInformation.HighContrast)
        {
            e.TextColor = !e.Item.Enabled ? SystemColors.GrayText
                : e.Item.Selected ? SystemColors.HighlightText : SystemColors.MenuText;
            highContrast.DrawItemText(e);
            return;
        }
        // Disabled text is muted, a selected enabled item uses the accent color and the rest use
        // the ink color.
        e.TextColor = !e.Item.Enabled ? Muted : e.Item.Selected ? Accent : Ink;
        TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont,
            e.TextRectangle, e.TextColor, e.TextFormat);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        if (SystemInformation.HighContrast) { highContrast.DrawItemCheck(e); return; }
        // Draw Beacon's native check mark instead of Windows' blocky bullet.
        var scale = e.Graphics.DpiX / 96f;
        var r = e.ImageRectangle;
        // The mark is a three-point polyline 10 by 6 scaled units centered in the image rectangle.
        // In a 16×16 rectangle at the origin, at scale 1, x = 3 and y = 5, giving points (3,8),
        // (6,11) and (13,5).
        var x = r.Left + r.Width / 2f - 5 * scale;
        var y = r.Top + r.Height / 2f - 3 * scale;
        using var pen = new Pen(e.Item.Enabled ? Accent : Muted, 1.7f * scale)
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        var state = e.Graphics.Save();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawLines(pen,
        [
            new PointF(x, y + 3f * scale),
            new PointF(x + 3f * scale, y + 6f * scale),
            new PointF(x + 10f * scale, y)
        ]);
        e.Graphics.Restore(state);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        if (SystemInformation.HighContrast) { highContrast.DrawArrow(e); return; }
        var scale = e.Graphics.DpiX / 96f;
        var r = e.ArrowRectangle;
        var x = r.Left + r.Width / 2f;
        var y = r.Top + r.Height / 2f;
        // Right gives +1 and Left −1, which mirrors the chevron's x offsets; for Right the tip is
        // at (x+2, y).
        var direction = e.Direction == ArrowDirection.Left ? -1 : 1;
        // e.Item can be null; only an item that exists and is disabled is drawn muted.
        using var pen = new Pen(e.Item?.Enabled == false ? Muted : Ink, 1.4f * scale)
        { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var state = e.Graphics.Save();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (e.Direction is ArrowDirection.Left or ArrowDirection.Right)
        {
            e.Graphics.DrawLines(pen,
            [
                new PointF(x - 2 * direction * scale, y - 4 * scale),
                new PointF(x + 2 * direction * scale, y),
                new PointF(x - 2 * direction * scale, y + 4 * scale)
            ]);
        }
        else
        {
            // Up gives −1 and Down +1, so the middle point sits 2 px above or below the ends and
            // the tip points that way.
            direction = e.Direction == ArrowDirection.Up ? -1 : 1;
            e.Graphics.DrawLines(pen,
            [
                new PointF(x - 4 * scale, y - 2 * direction * scale),
                new PointF(x, y + 2 * direction * scale),
                new PointF(x + 4 * scale, y - 2 * direction * scale)
            ]);
        }
        e.Graphics.Restore(state);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        if (SystemInformation.HighContrast) { highContrast.DrawSeparator(e); return; }
        var scale = e.Graphics.DpiX / 96f;
        using var pen = new Pen(Line, scale);
        // The separator is centered vertically and inset by 12 scaled px at each end.
        var y = e.Item.Height / 2f;
        e.Graphics.DrawLine(pen, 12 * scale, y, e.Item.Width - 12 * scale, y);
    }

    private static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // The diameter is clamped to the shorter side so opposite arcs never overlap, e.g. radius
        // 11 on a 20 px tall menu gives diameter 20. A non-positive size returns an empty path.
        var diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0f) return path;
        // The arcs run clockwise from the top-left corner, and CloseFigure adds the left edge.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public void Dispose()
    {
        // Removes the theme handler and each menu's handlers, empties the set and releases the
        // font.
        ClientTheme.Instance.Changed -= ThemeChanged;
        foreach (var menu in menus)
        {
            menu.SizeChanged -= SizeChanged;
            menu.Disposed -= MenuDisposed;
        }
        menus.Clear();
        font.Dispose();
    }
}
