// Written for the build: the plug-in's link to ArchVision's RPC content (the RPC reader installed with
// ArchVision's plug-in, which is not here). Without it no RPC mesh is read, so CreateRpc writes nothing
// and answers false; Export then draws the RPC with EasyRPC.
using Autodesk.Revit.DB;

namespace GarveNia
{
    internal static class Archvision
    {
        /// <summary>Logs each RPC the reader is asked for (ElementInfo.Flags.LogRpc).</summary>
        internal static bool WriteLog { get; set; }

        internal static bool CreateRpc(Scene scene, ElementInfo elemInfo, RPCNode node, Parameter rpcDescription)
        {
            if (WriteLog)
                amazon.lib.Log.Write($"Archvision: no RPC reader for '{node?.NodeName}' ({rpcDescription?.AsString()}), EasyRPC draws it");
            return false;
        }
    }
}
