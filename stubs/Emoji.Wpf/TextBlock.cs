// Stand-in for the Emoji.Wpf library (Emoji.Wpf.TextBlock), which no registry serves here. It is
// WPF's own TextBlock: it shows its text, and emoji are drawn by the system font's fallback
// rather than as colour images.
namespace Emoji.Wpf;

public class TextBlock : System.Windows.Controls.TextBlock
{
}
