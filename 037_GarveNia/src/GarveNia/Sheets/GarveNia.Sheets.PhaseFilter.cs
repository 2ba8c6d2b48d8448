/*
 * Lists phase filter choices; None is first, so it is the default zero value.
 */
namespace GarveNia.Sheets
{
    public enum PhaseFilterEnum
    {
        None,
        New,
        All,
        Complete,
        DemolishedAndNew,
        PreviousAndDemolished,
        PreviousAndNew,
        Previous
    }
}
