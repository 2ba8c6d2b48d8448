/*
 * Declares MODE_SINGLE with two members: FIRST_SHEET is zero and SECOND_SHEET is one.
 */
namespace SheetCompare;

public enum MODE_SINGLE
{
    FIRST_SHEET,
    SECOND_SHEET,
}
