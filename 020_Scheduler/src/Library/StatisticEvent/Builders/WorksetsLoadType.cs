// Written for the build: ExportStatisticsBuilder reads ExportParams.worksets_load_type through these names;
// the numbers are those of the Revit plug-in's vim.api.WorksetsLoadType (037), which 020 does not reference:
// previously loaded, all, open listed, close listed.
namespace Scheduler.Library.StatisticEvent.Builders;

public enum WorksetsLoadType
{
    FromRevision = 0,
    All = 1,
    OnlySelected = 2,
    Except = 3,
}
