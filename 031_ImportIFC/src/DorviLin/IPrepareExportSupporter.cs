// Written for the build: the application-side handler of the hub's PrepareExport request that
// AppMaster.RpcRequest_PrepareExport_SetParentTransform looks for on Application.Current (App
// implements it and keeps the parent transform for the import).
using vim.Rpc;

namespace DorviLin
{
    public interface IPrepareExportSupporter
    {
        SetParentTransformResponse SetParentTransform(SetParentTransformRequest request);
    }
}
