/*
 * Reads and writes the Revit language code kept in export parameters, and loads export options
 * from a stored project into them. GetRevitLanguage and SetRevitLanguage share one settings key,
 * so a value that has been set is the first one found on later reads.
 */
using System.Collections.Generic;
using Evvirel;
using ralveto;
using vim;

namespace SharedGui.Extensions
{
    public static class ExportParamsExtensions
    {
        private const string RevitLanguageSettingsKey = "REVIT_LANGUAGE_CODE";

        /// <summary>
        /// Order of lookup: the settings dictionary key, then the file description key, then the
        /// code mapped from the current Evvirel language.
        /// </summary>
        public static string GetRevitLanguage(this ExportParams exportParams)
        {
            if (exportParams.settings_dictionary == null)
                return Languages.LanguageToRevitIdDictionary[Languages.CurrentEvvirelLanguage];

            // A missing key leaves the code null, which falls through to the file description
            // below.
            exportParams.settings_dictionary
                        .TryGetValue(RevitLanguageSettingsKey, out var revitLanguageCode);

            if (!string.IsNullOrEmpty(revitLanguageCode))
                return revitLanguageCode;

            var publishSettingsRevitLanguageCode = exportParams.file_descrip?.GetDesc(RevitLanguageSettingsKey) ?? string.Empty;

            return !string.IsNullOrEmpty(publishSettingsRevitLanguageCode)
                ? publishSettingsRevitLanguageCode
                : Languages.LanguageToRevitIdDictionary[Languages.CurrentEvvirelLanguage];
        }

        public static void SetRevitLanguage(this ExportParams exportParams, string value)
        {
            // Creates the dictionary on first use; an existing value under the key is overwritten.
            exportParams.settings_dictionary ??= new Dictionary<string, string>();
            exportParams.settings_dictionary[RevitLanguageSettingsKey] = value;
        }

        public static void RetrievePersistentAndProjectOptions(this ExportParams exportParams, ProjectReference reference, string cadExternalUUid, bool reinitialize = true)
        {
            using (var project = Project.TryOpen(reference.FilePath, reference.BucketName, true, true))
            {
                // If the project can't be opened, the parameters are left unchanged.
                if (project == null)
                    return;

                // The viewer revision is selected before any of the project values below are read.
                project.Prj4_selectViewerRevision();

                // With reinitialize, all three fields are replaced from the project; otherwise
                // existing persistent options are kept and applied to the project, and they are
                // loaded only when none exist yet.
                if (reinitialize)
                {
                    exportParams.pointCloudDistance = project.GetPointCloudDistance();
                    // Projects created in Evvirel 5.13 or later export lines as many 3D views,
                    // older ones as a single 3D view.
                    exportParams.LinesExportMode = project.IsCreatedInVersionOrLater(Project.Beldelin_13) ? LinesExportMode.True2d : LinesExportMode.CompatibilityMode;
                    exportParams.persistent_options = project.Prj5_GetPersistentExportOptions(cadExternalUUid);
                }
                else if (exportParams.persistent_options == null)
                {
                    exportParams.persistent_options = project.Prj5_GetPersistentExportOptions(cadExternalUUid);
                }
                else
                {
                    exportParams.persistent_options.Apply(project);
                }
            }
        }
    }
}
