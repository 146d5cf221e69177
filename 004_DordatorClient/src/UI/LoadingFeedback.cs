/*
 * Defines an attachable IsBusy flag, false by default, for any dependency object; it registers no
 * change callback, so styles or bindings must react to it.
 */
using System.Windows;

namespace Dordator.Client.UI;

public static class LoadingFeedback
{
    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.RegisterAttached("IsBusy", typeof(bool), typeof(LoadingFeedback),
            new PropertyMetadata(false));

    public static bool GetIsBusy(DependencyObject control) => (bool)control.GetValue(IsBusyProperty);

    public static void SetIsBusy(DependencyObject control, bool value) => control.SetValue(IsBusyProperty, value);
}
