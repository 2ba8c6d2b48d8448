/*
 * Declares SheetStatSource with two members: Regular is zero and Split is one.
 */
namespace SheetStatistics;

public enum SheetStatSource
{
    Regular, Split
}
