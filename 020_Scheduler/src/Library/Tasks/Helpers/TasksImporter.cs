/*
 * Loads exported scheduler tasks from JSON files. Every import first goes through
 * GetTaskDefinitionByFilePath, which reads and checks the file, and then
 * GetSchedulerTaskFromFileAsync, which turns the definition into a task with a fresh identity,
 * owner and creation time. One ImportTaskAsync overload then stores the task through the cache
 * worker as a new definition. The other only checks that an export task fits the current CAD
 * model, asking the caller through TryChangeModel when the models differ, and returns the task
 * without storing it. Failures found by these checks come back as ImportResult values carrying a
 * ResultInfo and the file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Library.Cache;
using Scheduler.Library.Tasks.Export;
using Scheduler.Proto;
using ralveto.DataModels;
using AppOp = vim.AppOp;
using HostApp = vim.HostApp;
using UserInfo = vim.UserInfo;

namespace Scheduler.Library.Tasks.Helpers
{
    public static class TasksImporter
    {
        /// <summary>
        /// Paths that do not exist are skipped with no result. The remaining files are imported
        /// concurrently, and the results keep the order of the existing paths.
        /// </summary>
        public static async Task<IList<ImportResult>> ImportTasksAsync(ICacheWorker cacheWorker,
            params string[] filePaths) =>
            await Task.WhenAll(filePaths
                .Where(File.Exists)
                .Select(filePath => ImportTaskAsync(cacheWorker, filePath)));

        /// <summary>
        /// Compare CAD models. Use the tryChangeModel method to source confirmation.<br/>
        /// Result value equals amazon.lib.ResultInfo.UserCancel if the confirmation is negative.
        /// </summary>
        /// <param name="currentModel">Current task CAD model</param>
        /// <param name="filePath">Importing file path</param>
        /// <param name="tryChangeModel">Search more about method parameters and what they should return.</param>
        /// <returns>Import result with task</returns>
        public static async Task<ImportResult> ImportTaskAsync(Model currentModel, string filePath, TryChangeModel tryChangeModel)
        {
            var (res, task) = await GetSchedulerTaskFromFileAsync(filePath);
            // The read's own result code is reused with a generic file-error message.
            if (!res.IsOk || task is null)
            {
                var error =
                    string.Format(PellaTia.Resources.Scheduler_ImportErrorControl_FileHasErrors, filePath);
                return CreateErrorImportResult(res.res, error, filePath, task);
            }

            // Only export tasks are accepted here; any other type is reported as access denied,
            // naming the type's display string.
            if (task.Header.Type != SchedulerTaskType.STTExport)
            {
                var typeString = BaseSchedulerTask.GetTaskTypeString(task.Header.Type, task.Data.Value);
                var errorTaskType = string.Format(PellaTia.Resources.Scheduler_TaskImporter_ErrorTaskType, typeString);
                return CreateErrorImportResult((amazon.lib.Result) ErrorCodes.E_ACCESS_DENIED, errorTaskType, filePath, task);
            }

            // Unsupported task data is reported as a generic file error, and this result carries
            // no task.
            if (task.Data.Value.IsUnsupported())
            { 
                var error =
                    string.Format(PellaTia.Resources.Scheduler_ImportErrorControl_FileHasErrors, filePath);
                return CreateErrorImportResult((amazon.lib.Result) ErrorCodes.E_FAIL, error, filePath); 
            }
            
            var taskSettings = task.Settings<ExportTaskData>();
            // A CAD id of zero, or a first model without a CadPublicId, means the export does not
            // say which CAD it came from. An empty Models list also fails here because
            // FirstOrDefault gives null.
            if (taskSettings.CadId == (HostApp.Id) 0 || string.IsNullOrEmpty(taskSettings.Models.FirstOrDefault()?.CadPublicId))
            {
                var error =
                    string.Format(PellaTia.Resources.Scheduler_ImportErrorControl_FileHasErrors, filePath);
                return CreateErrorImportResult((amazon.lib.Result) ErrorCodes.E_FAIL, error, filePath);
            }

            // A task from another CAD application is refused outright, without offering a model
            // comparison.
            if (taskSettings.CadId != currentModel.CadId)
            {
                var errorCad = string.Format(PellaTia.Resources.Scheduler_TaskImporter_ErrorPublishingFromOtherCad,
                    taskSettings.Models.FirstOrDefault()?.CadPublicId);
                return CreateErrorImportResult((amazon.lib.Result) ErrorCodes.E_ACCESS_DENIED, errorCad, filePath, task);
            }

            var importModel = taskSettings.Models.FirstOrDefault();
            // A ModelErrorType of None means the models match and the callback is not asked.
            var changes = currentModel.ModelComparisonErrors(importModel);
            // A negative answer cancels with UserCancel, and the result carries no task.
            if (changes != ModelErrorType.None && !tryChangeModel.Invoke(currentModel, importModel, changes))
                    return new ImportResult { ResultInfo = ResultInfo.UserCancel, FilePath = filePath };
            
            // On acceptance the task's models are replaced by the single current model, so the
            // returned task targets the open model instead of the exported one.
            taskSettings.Models.Clear();
            taskSettings.Models.Add(currentModel);
            return new ImportResult { ResultInfo = ResultInfo.Ok, Task = task, FilePath = filePath };
        }


        /// <summary>
        /// Makes no type or CAD checks; any task that passes the shared read path is saved.
        /// </summary>
        public static async Task<ImportResult> ImportTaskAsync(ICacheWorker cacheWorker, string filePath)
        {
            var (res, task) = await GetSchedulerTaskFromFileAsync(filePath);
            if (!res.IsOk || task is null)
            {
                Log.Write(res.info);
                return new ImportResult { ResultInfo = res, FilePath = filePath };
            }

            // A blank name falls back to the file name without its extension; for example, "Weekly
            // report.json" gives "Weekly report".
            if (string.IsNullOrWhiteSpace(task.DisplayName.Value))
            {
                // The name is read into a local, changed, and assigned back through the setter so
                // the task holds the new value.
                var displayName = task.DisplayName;
                displayName.Value = Path.GetFileNameWithoutExtension(filePath);
                task.DisplayName = displayName;
            }

            // Saved as an Add operation under the SchedulerGui context, using the fresh Uuid given
            // while reading.
            var saveResult = await cacheWorker.OnTaskDefinitionEventAsync(new AppOp.Context("SchedulerGui"),
                new TaskDefinitionEventArgs
                {
                    Operation = TaskDefinitionOperationType.Add,
                    Task = task.ToProto()
                });
            if (saveResult.IsOk)
            {
                return new ImportResult { ResultInfo = ResultInfo.Ok, Task = task, FilePath = filePath };
            }
            
            // A failed save is logged and reported as E_FAIL with the save's message, and no task
            // is returned.
            Log.Write(saveResult.info);
            return new ImportResult
            {
                ResultInfo = new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, saveResult.info),
                FilePath = filePath
            };
        }

        /// <summary>
        /// Logs the message before wrapping it; the optional task is attached so the result still
        /// refers to it.
        /// </summary>
        private static ImportResult CreateErrorImportResult(
            Result result, 
            string error, 
            string filePath, 
            ISchedulerTask? task = null)
        {
            Log.Write(error);
            return new ImportResult { ResultInfo = new ResultInfo(result, error), Task = task, FilePath = filePath };
        }

        private static async Task<(ResultInfo, ISchedulerTask?)> GetSchedulerTaskFromFileAsync(string filePath)
        {
            var (res, jsonTaskDefinition) = await GetTaskDefinitionByFilePath(filePath);
            if (!res.IsOk || jsonTaskDefinition is null)
            {
                return (res, null);
            }
            
            // The JSON definition becomes a proto, and the fields below are then overwritten so
            // the import is a new task owned by the current user rather than a copy of the
            // exported identity.
            var protoTaskDefinition = jsonTaskDefinition.ToProto(out _);
            protoTaskDefinition.Header.OwnerEmail = UserInfo.CurrentUserEMail;
            protoTaskDefinition.Header.CreatedAt = DateTime.Now;
            protoTaskDefinition.Uuid = Guid.NewGuid().ToString();
            // The alias is the first eight characters of the new Uuid, which in the default Guid
            // format are the hex digits before the first hyphen.
            protoTaskDefinition.Alias.Value = protoTaskDefinition.Uuid[..8];
            // Region is set to the current region only when a ProjectUuid is present; otherwise it
            // is cleared.
            protoTaskDefinition.Region = jsonTaskDefinition.ProjectUuid != null ? Constants.CurrentRegion?.ToString() : null;
            // Statistics from the export are dropped.
            protoTaskDefinition.Statistics = new TaskStatistics();
            // Anything other than a BaseSchedulerTask, including a null result, counts as failure.
            if (TaskConverter.TryParseProto(protoTaskDefinition) is not BaseSchedulerTask task)
            {
                var errorMessage = "The attempt to deserialize TaskDefinition to ExportTask failed.";
                Log.Write(errorMessage);
                return (new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, errorMessage), null);
            }

            // A task with properties the program does not support is rejected, and their names are
            // listed in the message.
            if (SchedulerTaskHelpers.HasNotSupportedPropertyNames(task, out var notSupportedPropertyNames))
            {
                return (new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, "Importing task contains not supported properties: " + string.Join(", ", notSupportedPropertyNames)), null);
            }

            return (ResultInfo.Ok, task);
        }

        /// <summary>
        /// Read failures, empty files, JSON errors and invalid content all return E_FAIL with a
        /// logged message; the catch below stops any exception from the try from escaping.
        /// </summary>
        private static async Task<(ResultInfo, JsonTaskDefinition?)> GetTaskDefinitionByFilePath(string filePath)
        {
            try
            {
                var json = await File.ReadAllTextAsync(filePath);
                if (string.IsNullOrEmpty(json))
                {
                    var error = "File " + filePath + " is empty";
                    Log.Write(error);
                    return (new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, error), null);
                }

                var jsonTaskDefinition = System.Text.Json.JsonSerializer.Deserialize<JsonTaskDefinition>(
                    json,
                    Constants.SerializerOptions);

                // Deserialize returns null for a file holding just the JSON literal null.
                if (jsonTaskDefinition == null)
                {
                    var error = "The attempt to deserialize the file " + filePath + " to JsonTaskDefinition failed.";
                    Log.Write(error);
                    return (new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, error), null);
                }

                if (!IsValid(jsonTaskDefinition))
                {
                    var error = "File " + filePath + " doesn't contain a valid task definition";
                    Log.Write(error);
                    return (new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, error), null);
                }

                return (ResultInfo.Ok, jsonTaskDefinition);
            }
            catch (Exception e)
            {
                var error = "File " + filePath + " is not a valid. " + e.Message;
                Log.Write(error);
                return (new ResultInfo((amazon.lib.Result) ErrorCodes.E_FAIL, error), null);
            }
        }

        /// <summary>
        /// A definition needs a display name, a type and settings; no other fields are checked
        /// here.
        /// </summary>
        private static bool IsValid(JsonTaskDefinition jsonTaskDefinition)
        {
            if (!jsonTaskDefinition.DisplayName.HasValue) return false;
            if (!jsonTaskDefinition.Type.HasValue) return false;
            if (jsonTaskDefinition.Settings == null) return false;
            return true;
        }

        /// <summary>
        /// Offers you to change the CAD model.<br/>
        /// You are required to implement the method and return true if the change in CAD model type is acceptable and the change in CAD version is satisfactory.
        /// If the method returns true, the import model will be replaced with the current model.
        /// If the method returns false, the import will be canceled.
        /// For example: <br/>
        /// bool TryChangeModel(Model cadModel, Model importModel, ModelErrorType errorType) <br/>
        /// {<br/>
        /// if (errorType == ModelErrorType.None) return true;<br/>
        /// <br/>
        /// var error = string.Join(Environment.NewLine, ModelComparisonErrorDescriptions(errorType))<br/>
        /// var message = $"Task model\n{importModel}\nand current model\n{cadModel.ToModelPanelString()}\nare not equal. {error} import task with different model?";<br/>
        /// return MessageBox.Show(message, "Evvirel Scheduler", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) is System.Windows.Forms.DialogResult.Yes;<br/>
        /// }
        /// </summary>
        public delegate bool TryChangeModel(Model cadModel, Model importModel, ModelErrorType errorType);
    }
}
