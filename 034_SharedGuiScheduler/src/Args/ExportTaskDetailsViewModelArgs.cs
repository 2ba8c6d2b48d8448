/*
 * Holds the inputs for an export task's details view model: the CAD id, export parameters, scene
 * access rights, views and worksets, the model and two run flags.
 */
using Scheduler.Library.Tasks.ScenesMerge;
using vim;
using ralveto.DataModels;

namespace SharedGui.Scheduler.Args;

public class ExportTaskDetailsViewModelArgs : TaskDetailsViewModelArgs
{
    public HostApp.Id CadId { get; init; }
    public ExportParams ExportParams { get; init; } = null!;
    public SceneAccessRights AccessRights { get; init; } = new(false, false, false);
    public ExportNightViewsAndWorksets ViewsAndWorksets { get; init; }
    public Model Model { get; init; }
    public bool IsPointCloudImport { get; init; }
    public bool IsCadRunning { get; init; }
}
