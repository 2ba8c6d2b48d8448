/*
 * Client-side stubs that each turn a typed argument into bytes, send it to the target app through
 * app.rpc.requestTAsync under the method's own 64-bit constant, and turn the reply bytes back into
 * a typed response. Every method returns the transport result together with the decoded value. The
 * value is left null, or default for ResultInfo, when the reply carries no payload. The two
 * methods that take an IProgressReporter hand it to the request call unchanged.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using DorviLin;
using static DorviLin.RPC;
using System;
using vim.AppOp;
using vim.ViewerRpc;
using Evvirel.Clashes;

namespace amazon.lib;

using REQ = System.UInt64;


/// <summary>
/// The shown methods read no instance state: the transport comes from the app parameter and the
/// destination from target.
/// </summary>
public class ViewerClient : RpcClient, IViewer
{

    public async Task<(DorviLin.RPC.Result res, ViewerResponse v)> WaitInitialization( AppCommon app, AppCommon target, Context ctx, Void arg)
    {
        // A Void argument is serialized without a null check, unlike OpenProjectArgs and
        // ClashDetectionRunArgs below.
        var arg_serialized = Void.SerializeToBytes( arg );
        // ConfigureAwait(false) lets the rest of the method run without returning to the caller's
        // synchronization context.
        var resp = await app.rpc.requestTAsync( 0xfc7e902511856e53, target, ctx, arg_serialized ).ConfigureAwait( false );
        ViewerResponse vv = null;
        // Decoding happens only when the reply has a payload, so callers must check res before
        // relying on v.
        if(resp.Item2 != null)
            vv = ViewerResponse.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }
    public async Task<(DorviLin.RPC.Result res, ViewerResponse v)> RequestOpenProject( AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, OpenProjectArgs arg)
    {
        byte[] arg_serialized = null;
        // A null argument is not rejected; it goes out as a null payload.
        if(arg != null) arg_serialized = OpenProjectArgs.SerializeToBytes( arg );
        // This overload also carries the progress reporter, so the remote side's progress can
        // reach the caller during the call.
        var resp = await app.rpc.requestTAsync( 0x718740a3a5a40509, target, ctx, pr, arg_serialized ).ConfigureAwait( false );
        ViewerResponse vv = null;
        if(resp.Item2 != null)
            vv = ViewerResponse.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }

    public async Task<(DorviLin.RPC.Result res, IsInWhiteListResponse v)> RequestIsViewerInWhiteList( AppCommon app, AppCommon target, Context ctx, Void arg)
    {
        var arg_serialized = Void.SerializeToBytes( arg );
        var resp = await app.rpc.requestTAsync( 0x08e55c5973f75101, target, ctx, arg_serialized ).ConfigureAwait( false );
        IsInWhiteListResponse vv = null;
        if(resp.Item2 != null)
            vv = IsInWhiteListResponse.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }
    
    public async Task<(DorviLin.RPC.Result res, ResultInfo v)> RequestForceClose( AppCommon app, AppCommon target, Context ctx, Void arg)
    {
        var arg_serialized = Void.SerializeToBytes( arg );
        var resp = await app.rpc.requestTAsync( 0x8ae6516bba821fcf, target, ctx, arg_serialized ).ConfigureAwait( false );
        // default(ResultInfo) is the fallback returned when no payload comes back.
        ResultInfo vv = default(ResultInfo);
        if(resp.Item2 != null)
            vv = ResultInfo.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }

    public async Task<(DorviLin.RPC.Result res, GetClashTestsResponse v)> RequestClashDetectionTests( AppCommon app, AppCommon target, Context ctx, Void arg)
    {
        var arg_serialized = Void.SerializeToBytes( arg );
        var resp = await app.rpc.requestTAsync( 0xf46ac79dd06e46cf, target, ctx, arg_serialized ).ConfigureAwait( false );
        GetClashTestsResponse vv = null;
        if(resp.Item2 != null)
            vv = GetClashTestsResponse.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }

    public async Task<(DorviLin.RPC.Result res, ApproveRunClashDetectionInSilentModeResponse v)> RequestApproveRunClashDetectionInSilentMode( AppCommon app, AppCommon target, Context ctx, Void arg)
    {
        var arg_serialized = Void.SerializeToBytes( arg );
        var resp = await app.rpc.requestTAsync( 0x2dda65bd72669943, target, ctx, arg_serialized ).ConfigureAwait( false );
        ApproveRunClashDetectionInSilentModeResponse vv = null;
        if(resp.Item2 != null)
            vv = ApproveRunClashDetectionInSilentModeResponse.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }

    public async Task<(DorviLin.RPC.Result res, ScheduledClashDetectionResponse v)> RequestRunClashDetection( AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, ClashDetectionRunArgs arg)
    {
        byte[] arg_serialized = null;
        // As with RequestOpenProject, a null argument is sent as a null payload.
        if(arg != null) arg_serialized = ClashDetectionRunArgs.SerializeToBytes( arg );
        var resp = await app.rpc.requestTAsync( 0x1a29f5e9a050bf83, target, ctx, pr, arg_serialized ).ConfigureAwait( false );
        ScheduledClashDetectionResponse vv = null;
        if(resp.Item2 != null)
            vv = ScheduledClashDetectionResponse.Deserialize( resp.Item2 );
        return ( resp.Item1, vv );
    }

}
