// Written for 042: the direct-import and async-import RPC entry points that AppShareGUIMaster lists among its bases;
// the hub forwards these requests to the share GUI by method name.
using System;
using DorviLin;

namespace vim.Rpc
{
    /// <summary>A CAD plug-in hands the models to import to the running export through this entry point.</summary>
    public interface IDirectImportSupporter
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}

namespace vim.ViewerRpc
{
    /// <summary>Marks a master that takes imports forwarded by the hub (RpcRequest_Import_*).</summary>
    public interface IAsyncImportSupporter
    {
    }
}
