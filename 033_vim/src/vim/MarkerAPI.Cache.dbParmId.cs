// Written for the build: MarkerAPI.Cache.dbParmId, the ids of the Param rows of the local marker
// cache under the names MarkerAPI_Cache.Custom.cs uses, tied to the stored ParamType numbers: the custom
// workflow the cloud accepted (CustomAdded there, ParamType.Custom: load() and SaveCustom's base set),
// the additions waiting for upload (CustomUploaded there, ParamType.CustomAdded: DBUpdateCustomAdded)
// and the replacement type for deleted defaults (ReplacementCustomTypeUUID).
namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            public enum dbParmId
            {
                Tags = ParamType.Tags,
                Sync = ParamType.Sync,
                Team = ParamType.Team,
                CustomUploaded = ParamType.CustomAdded,
                CustomAdded = ParamType.Custom,
                CustomDeletedDefaultReplacement = ParamType.ReplacementCustomTypeUUID,
            }
        }
    }
}
