/*
 * Declares the Colors enum, whose five members take values zero through four.
 */
namespace SheetCompare;

public enum Colors
{
    A_0_100_B,
    A_50_100_B,
    A_100_100_B,
    A_100_50_B,
    A_100_0_B,
}
