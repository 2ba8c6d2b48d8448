/*
 * Prepares and opens Revit models for a scheduled export. GetA360_ProjectIdentities collects the
 * language code and, for a cloud model, the model, project and region identifiers. It stores these
 * under the same keys that GetModelPath later reads from file_descrip. OpenAndActivate first
 * builds a model path from those identifiers or from the plain file path, then builds a workset
 * configuration from the requested load type. It then opens the model, falls back to opening by
 * path string, and calls CommonUtils.TryReloadLatest for workshared documents.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using vim;
using vim.api;

namespace GarveNia.Sheets
{
    internal static class SheetUtils
    {
        public static Dictionary<string, string> GetA360_ProjectIdentities()
        {
            var result = new Dictionary<string, string>();
            // Any failure is logged, and the dictionary is returned with whatever was added before
            // it. For example, only the language code remains when there is no active document.
            try
            {
                var languageCode = CommonUtils.GetLanguageCode();
                if (!string.IsNullOrEmpty(languageCode))
                {
                    result["REVIT_LANGUAGE_CODE"] = languageCode;
                }

                if (CommonUtils.UiApplication.ActiveUIDocument.Document.IsModelInCloud)
                {
                    amazon.lib.Log.Write("Document is Cloud File");
                    var modelPath = CommonUtils.UiApplication.ActiveUIDocument.Document.GetCloudModelPath();
                    if (modelPath != null)
                    {
                        var projectId = modelPath.GetProjectGUID();
                        // A cloud path with an empty project GUID adds no identifiers.
                        if (projectId != Guid.Empty)
                        {
                            result["MODEL_ID"] = modelPath.GetModelGUID().ToString();
                            result["PROJECT_ID"] = projectId.ToString();
                            result["MODEL_REGION"] = modelPath.Region;
                        }
                    }
                }
                else
                {
                    amazon.lib.Log.Write("Document isn't BIM360 or Cloud-Document, can't get IDs");
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("GetA360_ProjectIdenties except : " + ex.Message);
            }
            return result;
        }

        public static string WorksetsTypeForLog(WorksetsLoadType worksetsLoadType)
        {
            return worksetsLoadType switch
            {
                WorksetsLoadType.AS_LAST => "Previously loaded worksets",
                WorksetsLoadType.ALL => "Using option: open all worksets",
                WorksetsLoadType.OPEN_LISTED => "Using option: open selected worksets",
                WorksetsLoadType.CLOSE_LISTED => "Using option: close selected worksets",
                _ => Scheduler.Library.Wrappers.NotImplementedFeature.WithDefault<string>($"Unknown workset load type {worksetsLoadType}"),
            };
        }

        public static UIDocument OpenAndActivate(ExportNightEnv exportNightEnv, UIApplication uiApplication)
        {
            UIDocument result = null;
            ModelPath revitModelPath = null;
            try
            {
                revitModelPath = GetModelPath(exportNightEnv);
                if (revitModelPath != null)
                {
                    var worksetType = (WorksetsLoadType)exportNightEnv.worksets_load_type;
                    amazon.lib.Log.Write("Using option: " + WorksetsTypeForLog(worksetType));

                    // Starts with all worksets open. ALL keeps that, CLOSE_LISTED closes the
                    // listed ones, and any other type closes everything and then opens the listed
                    // ones.
                    WorksetConfiguration worksetConfiguration = new(WorksetConfigurationOption.OpenAllWorksets);
                    if (worksetType != WorksetsLoadType.ALL)
                    {
                        var worksetsList = GetWorksetsList(exportNightEnv);
                        // An empty or fully unparsable list leaves every workset open, whatever
                        // the load type.
                        if (worksetsList.Count > 0)
                        {
                            if (worksetType == WorksetsLoadType.CLOSE_LISTED)
                            {
                                worksetConfiguration.Close(worksetsList);
                            }
                            else
                            {
                                worksetConfiguration = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                                worksetConfiguration.Open(worksetsList);
                            }
                        }
                    }

                    OpenOptions openOptions = new();
                    openOptions.SetOpenWorksetsConfiguration(worksetConfiguration);
                    openOptions.IgnoreExtensibleStorageSchemaConflict = true;
                    result = uiApplication.OpenAndActivateDocument(revitModelPath, openOptions, false);
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write($"Exception occurred during OpenAndActivate by ModelPath: {ex}");
                // A central model error ends the call with null and skips the path fallback; other
                // errors fall through to it.
                if (ex is Autodesk.Revit.Exceptions.CentralModelException)
                    return null;
            }

            try
            {
                // Runs only when the model path attempt gave no document. It opens the raw path
                // string with default options, so the workset choice is not applied.
                result ??= uiApplication.OpenAndActivateDocument(exportNightEnv.path);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write($"Exception occurred during OpenAndActivate by Path: {ex}");
            }

            try
            {
                // Skipped when no model path was resolved, for example when building it threw. The
                // check uses whichever document is active after opening.
                if (revitModelPath != null)
                {
                    if (uiApplication.ActiveUIDocument?.Document?.IsWorkshared ?? false)
                        CommonUtils.TryReloadLatest();
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write($"Exception occurred during TryReloadLatest: {ex}");
            }

            return result;
        }

        private static List<WorksetId> GetWorksetsList(ExportNightEnv exportNightEnv)
        {
            List<WorksetId> worksetsList = new();
            if (exportNightEnv.worksetUUIDs is { Count: > 0 })
            {
                foreach (var worksetId in exportNightEnv.worksetUUIDs)
                {
                    // Ids that are not integers are skipped silently, and a null or empty list
                    // gives an empty result.
                    if (int.TryParse(worksetId, out int worksetIdInt))
                    {
                        amazon.lib.Log.Write($"Workset Id added: {worksetId}");
                        worksetsList.Add(new WorksetId(worksetIdInt));
                    }
                }
            }
            return worksetsList;
        }

        private static ModelPath GetModelPath(ExportNightEnv exportNightEnv)
        {
            ModelPath revitModelPath = null;
            try
            {
                // Both identifiers must be present and parse as GUIDs; otherwise the cloud lookup
                // is skipped entirely.
                if (exportNightEnv.file_descrip != null &&
                    exportNightEnv.file_descrip.TryGetValue("MODEL_ID", out string modelId) &&
                    exportNightEnv.file_descrip.TryGetValue("PROJECT_ID", out string projectId) &&
                    Guid.TryParse(modelId, out Guid modelGuid) &&
                    Guid.TryParse(projectId, out Guid projectGuid))
                {

                    // A missing region defaults to US.
                    string region = exportNightEnv.file_descrip.TryGetValue("MODEL_REGION", out var name)
                        ? name
                        : ModelPathUtils.CloudRegionUS;
                    revitModelPath = GetModelPathWithRegion(region, projectGuid, modelGuid);

                    // try with another region code
                    if (revitModelPath == null)
                    {
                        // Retries once with the other region: US tries EMEA, and any other region,
                        // EMEA included, tries US.
                        string anotherRegion = region == ModelPathUtils.CloudRegionUS
                            ? ModelPathUtils.CloudRegionEMEA
                            : ModelPathUtils.CloudRegionUS;

                        amazon.lib.Log.Write("Failed to open project on " + region + ", try to open as " + anotherRegion);
                        revitModelPath = GetModelPathWithRegion(anotherRegion, projectGuid, modelGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write($"GetModelPath : {ex}");
            }
            // If no cloud path was built, the file path is converted instead. This call sits
            // outside the try, so its exception reaches the caller.
            return revitModelPath ?? ModelPathUtils.ConvertUserVisiblePathToModelPath(exportNightEnv.path);
        }

        private static ModelPath GetModelPathWithRegion(string region, Guid projectId, Guid modelId)
        {
            try
            {
                // Conversion errors are logged and turned into null, so GetModelPath can try
                // another region.
                return ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, projectId, modelId);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
            }
            return null;
        }
    }
}
