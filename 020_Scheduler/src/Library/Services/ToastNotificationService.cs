/*
 * Carries toast notifications over RPC. The client serializes ToastNotificationArgs and sends them
 * under a fixed numeric key. The service side is registered under the same key: it deserializes
 * the bytes, raises the Notified callback and replies with whether a handler marked the args
 * handled. The first constructed service becomes the static instance that answers every incoming
 * request, and later instances return from Register without registering again. A null payload
 * travels as null in both directions.
 */
using System;
using System.Threading.Tasks;
using Scheduler.Proto;
using DorviLin;
using vim;
using AppOp = vim.AppOp;

namespace Scheduler.Library.Services
{
    public class ToastNotificationService : RpcService, IToastNotificationService
    {
        /// <summary>
        /// Handlers report success by setting Handled on the args they receive; the reply is built
        /// right after this synchronous invoke returns.
        /// </summary>
        public Action<ToastNotificationArgs> Notified;

        public ToastNotificationService()
        {
            Register();
        }

        protected void NotifyImplementation(ToastNotificationArgs args)
        {
            Notified?.Invoke(args);
        }

        //RequestNotifyAsync
        public Task<(RPC.Result r, MsgArgBool res)> RequestNotifyAsync(AppCommon from, AppCommon to, AppOp.Context context, ToastNotificationArgs args)
        {
            var tcs = new TaskCompletionSource<(RPC.Result, MsgArgBool)>();

            NotifyImplementation(args);

            // Handled true yields Ok and false yields TimeoutError. The bool payload mirrors
            // Handled either way, and the returned task is already complete.
            tcs.TrySetResult(args.Handled
                ? (RPC.Result.Ok,
                    new MsgArgBool
                    {
                        val = args.Handled
                    })
                : (RPC.Result.TimeoutError,
                    new MsgArgBool
                    {
                        val = args.Handled
                    }));

            return tcs.Task;
        }
        async public Task<(RPC.Result r, byte[] response)> Request8345383362115893265(AppCommon app, AppCommon source, AppOp.Context ctx, AppOp.IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
        {
            var arg = bytes_arg == null ? null : ToastNotificationArgs.Deserialize(bytes_arg);
            // Dispatches through the static instance, which throws NullReferenceException if no
            // service has registered yet.
            var (r, res) = await _nninstance.RequestNotifyAsync(app, source, ctx, arg).ConfigureAwait(false);
            var response = res == null ? null : MsgArgBool.SerializeToBytes(res);
            return (r, response);
        }

        static private ToastNotificationService _instance;
        public void Register()
        {
            if (_instance != null)
                return;
            lock (Mutex)
            {
                _instance = this;
                RPC.RegisterRequestService(8345383362115893265ul, _instance.Request8345383362115893265);
            }
        }
        static private ToastNotificationService _nninstance => _instance ?? throw new NullReferenceException();
    }

    public class ToastNotificationServiceClient : RpcClient, IToastNotificationService
    {
        //RequestNotifyAsync
        async public Task<(RPC.Result r, MsgArgBool res)> RequestNotifyAsync(AppCommon app, AppCommon target, AppOp.Context ctx, ToastNotificationArgs arg)
        {
            byte[] bytearg = null;
            if (arg != null)
            {
                bytearg = ToastNotificationArgs.SerializeToBytes(arg);
            }
            // The send and the reply both use the same numeric key that Register binds on the
            // service side.
            var (r, response) = await app.rpc.requestTAsync(8345383362115893265ul, target, ctx, bytearg).ConfigureAwait(false);
            MsgArgBool res = null;
            // When the call returns no bytes, res stays null alongside the result code.
            if (response != null)
            {
                res = MsgArgBool.Deserialize(response);
            }
            return (r, res);
        }
    }
}
