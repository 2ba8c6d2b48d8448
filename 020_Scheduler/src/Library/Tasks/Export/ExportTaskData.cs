/*
 * Holds the settings of one export task (source models, CAD id, export parameters, and the
 * document-path and link-merge collections) and provides copying, comparison and a display CAD id.
 */
using System.Collections.Generic;
using System.Linq;

using DorviLin;

using Scheduler.Library.Tasks.Serializers;

using ralveto.DataModels;

using vim;

namespace Scheduler.Library.Tasks.Export
{
    [TaskDataSerializer(typeof(ExportSettingsSerializer))]
    public class ExportTaskData : ITaskSettings
    {
        public Dictionary<string, string> PathsToDocumentUuids { get; init; } = new();

        public List<CadModelMergeData> LinksMergeData { get; init; } = new();

        public HostApp.Id CadId { get; set; }

        public ExportParams? ExportParams { get; init; }

        public List<Model> Models { get; init; } = new();

        /// <summary>
        /// Each Model is rebuilt from five fields only, and ExportParams is cloned. The list and
        /// dictionary are new containers but hold the same LinksMergeData entries and strings.
        /// </summary>
        public ITaskSettings Clone()
        {
            var modelsWithManualCopy = Models.Select(i => new Model
            {
                CadId = i.CadId,
                FilePath = i.FilePath,
                ModelName = i.ModelName,
                CadFullId = i.CadFullId,
                CadPublicId = i.CadPublicId
            }).ToList();

            return new ExportTaskData
            {
                CadId = CadId,
                ExportParams = ExportParams?.Clone(),
                Models = modelsWithManualCopy,
                LinksMergeData = new(LinksMergeData),
                PathsToDocumentUuids = new(PathsToDocumentUuids)
            };
        }

        /// <summary>
        /// The comparison is order-sensitive: models go through ModelEqualityComparer, dictionary
        /// pairs are compared in enumeration order and merge data by default equality. ExportParams
        /// goes through the static Equals, which treats two nulls as equal.
        /// </summary>
        public bool IsSameAs(ITaskSettings taskSettings)
        {
            if (taskSettings is not ExportTaskData other)
            {
                return false;
            }

            return CadId == other.CadId &&
                   ExportParams.Equals(ExportParams, other.ExportParams) &&
                   Models.SequenceEqual(other.Models, ModelEqualityComparer.Instance) &&
                   PathsToDocumentUuids.SequenceEqual(other.PathsToDocumentUuids) &&
                   LinksMergeData.SequenceEqual(other.LinksMergeData);
        }

        /// <summary>
        /// The first model's public id wins; with no models, the official name of CadId is used.
        /// </summary>
        public string GetExportCadId()
        {
            var wfm = Models.FirstOrDefault();
            if (wfm != null)
            {
                return wfm.GetCadPublicId();
            }

            return HostApp.IdToCadOfficialName(CadId);
        }
    }
}
