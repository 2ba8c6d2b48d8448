/*
 * Passes true and false as the two results of the generic multi-boolean converter base.
 */
namespace SharedGui.Converters;

public class MultiBooleanToBooleanConverter : MultiBooleanToValueConverter<bool>
{
    public MultiBooleanToBooleanConverter() : base(true, false)
    {
    }
}
