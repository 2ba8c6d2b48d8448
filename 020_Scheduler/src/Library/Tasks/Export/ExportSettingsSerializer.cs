/*
 * Converts ExportTaskData to the two-part task settings record and back again.
 * SerializeSettingsToJson splits the data into two bodies. The public body names the source models
 * or the CAD. The private body holds the export parameters, the document UUID map and the link
 * merge data, packed into protobuf bytes. SerializeSettingsToProto then writes the public body as
 * a JSON string next to those bytes. DeserializeSettingsFromProto reverses this: it accepts only
 * the Initial body version and public bodies of version 1, and rejects any model that fails
 * IsValid. An export-form public body keeps only the first model, so a round trip can drop any
 * further models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using amazon.lib;

using Microsoft.Win32;

using Scheduler.Library.Tasks.Serializers;

using ralveto;
using ralveto.DataModels;

using vim;

namespace Scheduler.Library.Tasks.Export
{
    public class ExportSettingsSerializer : BaseSettingsSerializer<ExportTaskData>
    {
        /// <summary>
        /// The serializer has no fields, so this one shared object serves every caller.
        /// </summary>
        public static ExportSettingsSerializer Instance { get; } = new ExportSettingsSerializer();

        public JsonTaskSettings SerializeSettingsToJson(ExportTaskData settings)
        {
            // Import-plugin or unknown CadId values are stored in import form with the whole
            // Models list. Any other CAD is stored in export form, which keeps only the first
            // model (null when the list is empty), its public CAD id and the CadId itself.
            ITaskPublicSettings from = HostApp.IsImportPlugin(settings.CadId) || settings.CadId == HostApp.Id.eTypeUnknow
                    ? new ImportPublicSettings
                    {
                        Models = settings.Models
                    }
                    : new ExportPublicSettings
                    {
                        From = settings.GetExportCadId(),
                        SourceModel = settings.Models.FirstOrDefault(),
                        CadId = settings.CadId
                    };

            // Everything except the source description goes into the private body, which is stored
            // as protobuf bytes rather than readable JSON.
            var privateBody = new Proto.ExportTask.ExportTaskPrivateSettings
            {
                Params = settings.ExportParams,
                PathsToDocumentUuids = settings.PathsToDocumentUuids,
                LinksMergeData = settings.LinksMergeData
            };

            return new JsonTaskSettings
            {
                PublicBody = from,
                ProtoVersion = 1,
                PrivateBody = Proto.ExportTask.ExportTaskPrivateSettings.SerializeToBytes(privateBody)
            };
        }

        /// <summary>
        /// Builds the JSON form first and then turns its public body into a string with the shared
        /// serializer options, so both serialization paths put the same fields in the public and
        /// private parts.
        /// </summary>
        public override Proto.TaskSettings SerializeSettingsToProto(ExportTaskData settings)
        {
            var jsonBody = SerializeSettingsToJson(settings);

            return new Proto.TaskSettings
            {
                BodyVersion = Constants.LastExportSettingsVersion,
                PublicBody = JsonSerializer.Serialize(jsonBody.PublicBody, Constants.SerializerOptions),
                PrivateBody = jsonBody.PrivateBody
            };
        }

        /// <summary>
        ///     TaskSettings deserialization order:
        ///     From proto:
        ///     1. Deserializes proto (BodyVersion, PublicBody, PrivateBody)
        ///     2. Byte array to protobuf object Proto.ExportTask.ExportTaskPrivateSettings
        ///     3. String to object ExportTaskData.
        /// </summary>
        /// <param name="settings">String for further deserialization.</param>
        /// <returns>ExportTaskData object</returns>
        public override ExportTaskData DeserializeSettingsFromProto(Proto.TaskSettings settings)
        {
            // Converts legacy to typed object
            var bodyVersion = (Proto.ExportSettingsVersion)settings.BodyVersion;
            // The private body format depends on BodyVersion: only Initial is decoded, and any
            // other value stops deserialization before the public JSON is parsed.
            Proto.ExportTask.ExportTaskPrivateSettings privateBody;
            if (bodyVersion == Proto.ExportSettingsVersion.Initial)
            {
                privateBody = Proto.ExportTask.ExportTaskPrivateSettings.Deserialize(settings.PrivateBody)!;
            }
            else
            {
                throw new NotSupportedException($"Unsupported export settings version {bodyVersion}");
            }

            using var document = JsonDocument.Parse(settings.PublicBody);
            // The converter reads the JSON to choose which public settings class to build; the
            // branches below handle the export form and the import form, and reject any other
            // type.
            var publicBody = TaskPublicSettingsJsonConverter.ParsePublicSettings(document, Constants.SerializerOptions);

            if (publicBody is ExportPublicSettings publicExportBody)
            {
                if (publicExportBody.Version != 1)
                {
                    throw new NotSupportedException($"Unsupported export settings cloud version {publicBody.Version}");
                }

                // A source model, when present, must pass IsValid, and the task then holds exactly
                // that one model with CadId taken from it. Without a model, CadId comes from the
                // public body and falls back to eTypeUnknow when that is null.
                var sourceModel = publicExportBody.SourceModel;
                if (sourceModel is not null)
                {
                    if (!sourceModel.IsValid())
                    {
                        Log.Write(nameof(DeserializeSettingsFromProto) + $@": Model {sourceModel} is not valid");
                        throw new NotSupportedException($"Unsupported export settings cloud version {publicBody.Version}");
                    }

                    return new ExportTaskData
                    {
                        CadId = sourceModel?.CadId ?? HostApp.Id.eTypeUnknow,

                        Models =
                        {
                            sourceModel
                        },

                        ExportParams = privateBody.Params,
                        PathsToDocumentUuids = privateBody.PathsToDocumentUuids,
                        LinksMergeData = privateBody.LinksMergeData
                    };
                }

                return new ExportTaskData
                {
                    CadId = publicExportBody.CadId ?? HostApp.Id.eTypeUnknow,

                    ExportParams = privateBody.Params,
                    PathsToDocumentUuids = privateBody.PathsToDocumentUuids,
                    LinksMergeData = privateBody.LinksMergeData
                };
            }

            if (publicBody is ImportPublicSettings publicImportBody)
            {
                if (publicImportBody.Version != 1)
                {
                    throw new NotSupportedException($"Unsupported import settings cloud version {publicImportBody.Version}");
                }

                // A null Models list is allowed and becomes an empty list below, but a single
                // invalid model rejects the whole settings.
                if (publicImportBody.Models is not null && publicImportBody.Models.Any(m => !m.IsValid()))
                {
                    throw new NotSupportedException($"Unsupported import settings cloud version {publicImportBody.Version}");
                }

                // Import-form data always reads back with CadId eTypeUnknow, whatever CAD the
                // models belong to.
                return new ExportTaskData
                {
                    CadId = HostApp.Id.eTypeUnknow,

                    ExportParams = privateBody.Params,
                    Models = publicImportBody.Models ?? new List<Model>(),
                    PathsToDocumentUuids = privateBody.PathsToDocumentUuids,
                    LinksMergeData = privateBody.LinksMergeData
                };
            }

            throw new NotSupportedException("Unsupported cloud settings type " + publicBody.GetType().Name);
        }
    }
}
