/*
 * Saves and restores the quick panel's pinned and sorted flags, size and optional position as a
 * small JSON file, and turns a stored state into an on-screen rectangle. The record checks its own
 * ranges and fits itself to the work area it overlaps most. The store falls back to defaults when
 * the file is missing or bad. It writes through a temporary file that then replaces the target.
 * After a failed read of an unreadable file, saves are refused so that file is kept.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

/// <summary>
/// The panel view state persisted across launches: Pinned, Sorted and size,
/// plus the on-screen position when the panel has moved.
/// <c>Left/Top</c> uses <see langword="null" /> to represent the default
/// centered position; when either is set, both must be set together.
/// </summary>
internal sealed record QuickPanelViewState(
    bool Pinned = false,
    bool Sorted = false,
    double? Left = null,
    double? Top = null,
    double Width = 350,
    double Height = 570)
{
    /// <summary>
    /// A state is valid only if both sizes are finite and within 1 to 32768, Left and Top are both
    /// set or both null, and any set position is finite and within ±1,000,000.
    /// </summary>
    internal bool IsValid
    {
        get
        {
            if (!(double.IsFinite(Width) && Width is >= 1 and <= 32768 &&
                double.IsFinite(Height) && Height is >= 1 and <= 32768 &&
                Left.HasValue == Top.HasValue))
            {
                return false;
            }

            return !Left.HasValue || (
                double.IsFinite(Left.Value) && double.IsFinite(Top!.Value) &&
                Math.Abs(Left.Value) <= 1_000_000 && Math.Abs(Top.Value) <= 1_000_000);
        }
    }

    /// <summary>
    /// Keeps the stored size but raises it to at least 320x400 and caps it at the chosen area. The
    /// stored position is kept only if the panel overlaps that area; otherwise the panel is
    /// centered. For example, a default 350x570 state on a 1920x1080 area lands at (785, 255).
    /// </summary>
    internal Rect VisibleBounds(IReadOnlyList<Rect> workAreas)
    {
        var areas = workAreas.Where(static r => !r.IsEmpty &&
            double.IsFinite(r.X) && double.IsFinite(r.Y) &&
            double.IsFinite(r.Width) && double.IsFinite(r.Height) && r.Width > 0 && r.Height > 0).ToArray();
        if (areas.Length == 0)
        {
            // 1024x768 default display is used only when no usable work area is available.
            areas = [new Rect(0, 0, 1024, 768)];
        }

        // An invalid state is replaced wholesale, so its position is discarded along with its
        // size.
        var candidate = IsValid ? this : new QuickPanelViewState();
        var prior = new Rect(candidate.Left ?? areas[0].X, candidate.Top ?? areas[0].Y,
            candidate.Width, candidate.Height);
        // The ordering is stable, so on equal overlap the earliest listed area wins.
        var area = areas.OrderByDescending(a => Intersection(a, prior)).First();
        double width = Math.Min(Math.Max(320, candidate.Width), area.Width);
        double height = Math.Min(Math.Max(400, candidate.Height), area.Height);
        double x = candidate.Left is { } left && Intersection(area, prior) > 0 ? left :
            area.Left + (area.Width - width) / 2;
        double y = candidate.Top is { } top && Intersection(area, prior) > 0 ? top :
            area.Top + (area.Height - height) / 2;
        // The width and height never exceed the area, so each Clamp's minimum never exceeds its
        // maximum.
        return new Rect(Math.Clamp(x, area.Left, area.Right - width),
            Math.Clamp(y, area.Top, area.Bottom - height), width, height);

        static double Intersection(Rect area, Rect prior)
        {
            var result = Rect.Intersect(area, prior);
            return result.IsEmpty ? 0 : result.Width * result.Height;
        }
    }
}

internal class QuickPanelViewStateStore
{
    private readonly string path;
    private bool preserveUnreadable;

    /// <summary>
    /// The path is resolved once, so later changes to the working directory do not move the file.
    /// </summary>
    public QuickPanelViewStateStore(string filePath) =>
        path = Path.GetFullPath(filePath);

    internal virtual (QuickPanelViewState value, string? error) Load()
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 4096 bytes are treated as unreadable without being parsed.
            if (stream.Length > 4096) throw new InvalidDataException();
            var state = System.Text.Json.JsonSerializer.Deserialize<QuickPanelViewState>(stream);
            // A JSON null or out-of-range values count as unreadable, just like malformed JSON.
            if (state?.IsValid != true) throw new InvalidDataException();
            preserveUnreadable = false;
            return (state, null);
        }
        catch (FileNotFoundException) { return (new QuickPanelViewState(), null); }
        catch (DirectoryNotFoundException) { return (new QuickPanelViewState(), null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or NotSupportedException or InvalidDataException)
        {
            // Remains set until a later load succeeds; a missing file does not clear it.
            preserveUnreadable = true;
            return (new QuickPanelViewState(), L.T(Dordator.Wpf.Dev.Generated.Strings.StateLoadFailed));
        }
    }

    internal virtual string? Save(QuickPanelViewState value)
    {
        if (preserveUnreadable) return L.T(Dordator.Wpf.Dev.Generated.Strings.StatePreserveUnreadable);
        if (!value.IsValid) return L.T(Dordator.Wpf.Dev.Generated.Strings.StateNotSaved);
        // A unique name in the same folder keeps concurrent saves from colliding and lets the move
        // replace the file in one step.
        string temp = path + ".tmp." + Guid.NewGuid().ToString("N") + ".json";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, value);
                // Forces the bytes to disk before the move, so the target never points at
                // unwritten content.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or NotSupportedException)
        {
            return L.T(Dordator.Wpf.Dev.Generated.Strings.StateSaveFailed);
        }
        finally
        {
            // After a successful move the temporary file is gone; this removes leftovers from
            // failures and ignores cleanup errors.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
