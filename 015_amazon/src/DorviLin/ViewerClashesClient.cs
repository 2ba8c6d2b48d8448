/*
 * Sends viewer clash and marker operations to a target app over the RPC layer and turns each reply
 * into a ResultInfo. Every method follows one pattern: encode the argument, call requestTAsync
 * with a fixed numeric operation id, then deserialize the reply bytes only when some came back.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.IO;
using amazon.lib;
using vim;
using AppOp = vim.AppOp;

namespace DorviLin
{
    /// <summary>
    /// Holds no state, so each call gets all of its context from the app, target and ctx arguments.
    /// </summary>
    public class ViewerClashesClient : RpcClient, IViewerClashes
    {
        public async Task<(RPC.Result result, ResultInfo resultInfo)> UpdateMarkersAsync(AppCommon app, AppCommon target, AppOp.Context ctx, string arg)
        {
            // The numeric constant selects the remote operation. A null string is sent as a null
            // payload, not as empty bytes. ConfigureAwait(false) lets the rest of the method run
            // without the caller's synchronization context.
            var (result, data) = await app.rpc.requestTAsync(16913583801811140603ul, target, ctx, arg != null ? Encoding.UTF8.GetBytes(arg) : null).ConfigureAwait(false);
            // When no reply bytes arrive, resultInfo is default, and the caller has only result to
            // go on.
            return (result, data != null ? ResultInfo.Deserialize(data) : default);
        }

        public async Task<(RPC.Result result, ResultInfo resultInfo)> MarkerApiCloseLockAsync(AppCommon app, AppCommon target, AppOp.Context ctx, string arg)
        {
            var (result, data) = await app.rpc.requestTAsync(1073789795582386789ul, target, ctx, arg != null ? Encoding.UTF8.GetBytes(arg) : null).ConfigureAwait(false);
            return (result, data != null ? ResultInfo.Deserialize(data) : default);
        }

        public async Task<(RPC.Result result, ResultInfo resultInfo)> MarkerApiCloseUnLockAsync(AppCommon app, AppCommon target, AppOp.Context ctx, string arg)
        {
            var (result, data) =
                await app.rpc.requestTAsync(17723060729697055497, target, ctx, arg != null ? Encoding.UTF8.GetBytes(arg) : null).ConfigureAwait(false);
            return (result, data != null ? ResultInfo.Deserialize(data) : default);
        }

        public async Task<(RPC.Result result, ResultInfo resultInfo)> ImportClashesAsync(AppCommon app, AppCommon target, AppOp.Context ctx, SMarkerOperations arg)
        {
            // Structured arguments are encoded with their type's own SerializeToBytes, so the
            // receiver must decode that same format.
            var (result, data) = await app.rpc.requestTAsync(16633732850408377297, target, ctx, arg != null ? SMarkerOperations.SerializeToBytes(arg) : null).ConfigureAwait(false);
            return (result, data != null ? ResultInfo.Deserialize(data) : default);
        }

        public async Task<(RPC.Result result, ResultInfo resultInfo)> UpdateSceneDescAsync(AppCommon app, AppCommon target, AppOp.Context ctx, SceneDescContent arg)
        {
            var (result, data) = await app.rpc.requestTAsync(4022341935541374567ul, target, ctx, arg != null ? SceneDescContent.SerializeToBytes(arg) : null).ConfigureAwait(false);
            return (result, data != null ? ResultInfo.Deserialize(data) : default);
        }
    }
}
