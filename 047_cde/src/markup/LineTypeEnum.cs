/*
 * Border line styles; None is 0 and so the default, with Type1 to Type9 taking 1 to 9.
 */
namespace markup
{
    public enum LineTypeEnum
    {
        None,
        Type1,
        Type2,
        Type3,
        Type4,
        Type5,
        Type6,
        Type7,
        Type8,
        Type9,

    }
}
