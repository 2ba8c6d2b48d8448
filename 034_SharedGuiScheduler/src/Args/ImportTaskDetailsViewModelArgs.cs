/*
 * Holds the inputs for import task details: an optional project item provider, the CAD id and the
 * export parameters.
 */
using static amazon.lib.RevisionControl;
using vim;

namespace SharedGui.Scheduler.Args;

public class ImportTaskDetailsViewModelArgs : TaskDetailsViewModelArgs
{
    public ProjectItemProvider? ProjectItemProvider { get; init; }
    public HostApp.Id CadId { get; init; }
    public ExportParams ExportParams { get; init; } = null!;
}
