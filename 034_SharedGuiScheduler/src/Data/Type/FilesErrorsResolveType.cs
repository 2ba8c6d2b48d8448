using System.ComponentModel;

namespace SharedGui.Scheduler.Data.Type;

/// <summary>
/// None has no Description, unlike the other two values.
/// </summary>
public enum FilesErrorsResolveType
{
    None,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_SELECT_NEW_PATHS")]
    SelectNewPath,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_REMOVE_FILES")]
    DeleteAll,
    SkipModel, // the model is left out of the task
}
