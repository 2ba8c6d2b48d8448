/*
 * Holds the settings for one export run and converts them to and from JSON with LitJson, under the
 * environment variable name given in Name. A blank or whitespace string deserializes to null
 * instead of throwing.
 */
using System.Collections.Generic;

namespace vim
{
    public class ExportNightEnv
    {
        /// <summary>
        /// This is the only member declared as a property. LitJson maps the public fields below as
        /// well.
        /// </summary>
        public string TaskRunUuid { get; set; }
        public string path;
        public Dictionary<string, string> file_descrip;
        public string view_uuid;

        public List<string> worksetUUIDs;

        public bool sync_with_central = false;
        public bool sync_with_central_relinquish = false;
        public bool suppress_popups = false;

        public int worksets_load_type;

        public bool OnlyForSettings;
    }

    public static class ExportNightEnvVariable
    {
        public const string Name = "BELDELIN_EXPORT_FILE";

        public static string Serialize(ExportNightEnv env)
        {
            return LitJson.JsonMapper.ToJson(env);
        }

        public static ExportNightEnv Deserialize(string envString)
        {
            if (string.IsNullOrWhiteSpace(envString))
                return null;
            return LitJson.JsonMapper.ToObject<ExportNightEnv>(envString);
        }
    }
}
