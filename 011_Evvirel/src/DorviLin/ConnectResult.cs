// Written from its caller: the AutoCAD family's CAD master client (041 AppCadMasterClient) answers the hub's
// export requests it cannot run with these result codes (ExportArgs.res): Busy while another RPC runs, with
// the value the plug-ins answer a second export with (-3, RPC.Result.ProtocolConflict), and Error when the
// export threw (ExportArgs.RES_ERROR).
namespace DorviLin
{
    public enum ConnectResult
    {
        Ok = vim.ExportArgs.RES_OK,
        Error = vim.ExportArgs.RES_ERROR,
        Busy = (int)RPC.Result.ProtocolConflict,
    }
}
