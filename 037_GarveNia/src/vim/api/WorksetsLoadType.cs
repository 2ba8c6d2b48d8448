// Written for the build: how the night export opens a model's worksets (ExportParams.worksets_load_type;
// the order of 010's WorksetLoadedType list: previously loaded, all, load selected, load all except).
namespace vim.api
{
    public enum WorksetsLoadType
    {
        AS_LAST = 0,
        ALL = 1,
        OPEN_LISTED = 2,
        CLOSE_LISTED = 3,
    }
}
