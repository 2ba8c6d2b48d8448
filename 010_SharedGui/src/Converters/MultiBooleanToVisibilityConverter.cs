using System.Windows;

namespace SharedGui.Converters;
/// <summary>
/// IMultiValueConverter for converting and evaluating multiple boolean to <see cref="Visibility"/>.
/// </summary>
public class MultiBooleanToVisibilityConverter : MultiBooleanToValueConverter<Visibility>
{
    /// <summary>
    /// Collapsed rather than Hidden is passed, so a hidden element gives up its layout space
    /// instead of leaving a gap.
    /// </summary>
    public MultiBooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed) { }
}
