/*
 * Passes Visible and Collapsed as the two values of the generic boolean converter base.
 */
using System.Windows;

namespace SharedGui.Converters;

public class BooleanToVisibilityConverter : BooleanToValueConverter<Visibility>
{
    public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed)
    {
    }
}
