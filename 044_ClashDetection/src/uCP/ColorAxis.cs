/*
 * Color channels a color picker can act on, RGB, HSV or alpha, with None as 0.
 */
namespace uCP
{
    public enum ColorAxis
    {
        None,
        Red,
        Green,
        Blue,
        Hue,
        Saturation,
        Value,
        Alpha
    }
}
