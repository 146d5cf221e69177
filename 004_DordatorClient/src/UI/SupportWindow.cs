using System.Windows;

namespace Dordator.Client.UI;

/// <summary>The support window, at most one at a time; it belongs to the account that opened it.</summary>
internal static class SupportWindow
{
    internal static Window? Current { get; set; }

    /// <summary>Closes the open support window, so it does not carry over to the next account.</summary>
    internal static void CloseForAccountChange()
    {
        var window = Current;
        Current = null;
        window?.Close();
    }
}
