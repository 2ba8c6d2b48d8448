/*
 * Outcomes a conflict window reports: canceled, rename or skip.
 */
namespace ui6.ConflictResolve
{
    public enum ConflictResolveResult
    {
        Canceled,
        Rename,
        Skip

    }
}
