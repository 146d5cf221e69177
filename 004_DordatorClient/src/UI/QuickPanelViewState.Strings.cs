namespace Dordator.Wpf.Dev.Generated;

/// <summary>Source texts of the quick panel's saved view state (QuickPanelViewState).</summary>
internal static class Strings
{
    internal const string StateLoadFailed = "The quick panel's saved view could not be read; the default view is shown.";
    internal const string StatePreserveUnreadable = "The quick panel's saved view could not be read, so it is kept and not overwritten.";
    internal const string StateNotSaved = "The quick panel's view is incomplete and was not saved.";
    internal const string StateSaveFailed = "The quick panel's view could not be saved.";
}
