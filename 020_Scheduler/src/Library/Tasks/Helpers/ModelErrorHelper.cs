/*
 * Builds the localized error text for a model mismatch between a CAD model and an import task's
 * model. Flag combinations are matched as exact values.
 */
using ralveto.DataModels;

namespace Scheduler.Library.Tasks.Helpers;

public static class ModelErrorHelper
{
    /// <summary>
    /// Any value not listed, including other flag combinations, gives the generic unexpected-error
    /// text. When importModel is null, its placeholders format as empty text.
    /// </summary>
    public static string GetErrorMessage(Model cadModel, Model? importModel, ModelErrorType type)
    {
        return type switch
        {
            ModelErrorType.ImportWithoutModel => string.Format(PellaTia.Resources.Scheduler_TasksImporter_ImportTaskNotHaveModel, cadModel.FilePath),
            ModelErrorType.ImportWithOtherModel => string.Format(PellaTia.Resources.Scheduler_TasksImporter_ImportTaskHasModel, importModel?.FilePath, cadModel.FilePath),
            ModelErrorType.DifferentCad
                or ModelErrorType.DifferentCadVersion
                or (ModelErrorType.DifferentCad | ModelErrorType.DifferentCadVersion) => string.Format(PellaTia.Resources.Scheduler_Model_DiffrentCadError, importModel?.CadPublicId, cadModel.CadPublicId),
            ModelErrorType.DifferentModelAndCad
                or (ModelErrorType.ImportWithOtherModel | ModelErrorType.DifferentCadVersion)
                or (ModelErrorType.ImportWithOtherModel | ModelErrorType.DifferentCad | ModelErrorType.DifferentCadVersion) => string.Format(PellaTia.Resources.Scheduler_Model_DiffrentModelAndCadError, importModel?.FilePath, importModel?.CadPublicId, cadModel.FilePath, cadModel.CadPublicId),
            _ => PellaTia.Resources.Scheduler_Model_UnexpectedError
        };
    }
}
