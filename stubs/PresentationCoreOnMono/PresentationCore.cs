// Stand-in for WPF's PresentationCore (System.Windows.Visibility, System.Windows.Media.Brush) so that
// classes holding these in fields load under Mono in the tests; nothing is drawn.
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }
}

namespace System.Windows.Media
{
    public abstract class Brush
    {
    }
}
