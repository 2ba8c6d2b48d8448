/*
 * Background opacity steps: None is 0 and the default, then Opacity10 through Opacity100 take the
 * values 1 through 10.
 */
namespace markup
{
    public enum OpacityTypeEnum
    {
        None,
        Opacity10,
        Opacity20,
        Opacity30,
        Opacity40,
        Opacity50,
        Opacity60,
        Opacity70,
        Opacity80,
        Opacity90,
        Opacity100,
    }
}
