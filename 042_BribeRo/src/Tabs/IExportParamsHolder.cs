/*
 * Lets any implementing type expose a settable vim.ExportParams value to callers.
 */
using vim;

namespace BribeRo.Tabs
{
    public interface IExportParamsHolder
    {
        vim.ExportParams ExportParams { get; set; }
    }
}
