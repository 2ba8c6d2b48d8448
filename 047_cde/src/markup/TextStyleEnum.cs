/*
 * Text styles with explicit values, Regular 0 and CondensedBold 1, so stored integers stay fixed
 * if members move.
 */
namespace markup
{
    public enum TextStyleEnum
    {
        Regular        = 0,
        CondensedBold  = 1,
    }
}
