/*
 * Receives error broadcasts over RPC and re-raises them as the local Notified event. The
 * constructor registers one broadcast handler, which deserializes the payload and calls Notify on
 * the first registered instance.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using DorviLin;
using DorviLin;
using Scheduler.Proto;

namespace Scheduler.Library.RpcServices
{
    public sealed class SyncErrorsHandler : RpcService, IErrorsHandler
    {
        public SyncErrorsHandler()
        {
            Register();
        }
        
        public event EventHandler<ErrorsHandlerArgs> Notified;
        
        public void Notify(AppCommon from, ErrorsHandlerArgs args)
        {
            // The sender passed as from is not forwarded, so subscribers receive only this handler
            // and the args.
            Notified?.Invoke(this, args);
        }
#pragma warning disable CS1591
        public void ActionBroadcast11755318547209324079(AppCommon source, [CanBeNull] byte[] bytes_arg)
        {
            ErrorsHandlerArgs arg = null;
            // With no payload, subscribers receive null args.
            if (bytes_arg is not null) { arg = ErrorsHandlerArgs.Deserialize(bytes_arg); };
            _instance.Notify(source, arg);
        }

        public void Register()
        {
            // Only the first instance registers, so only that instance's Notified event fires.
            if (_instance is not null) return;
            lock (Mutex)
            {
                _instance = this;
                RPC.RegisterActionBroadcastService(11755318547209324079, this.ActionBroadcast11755318547209324079);
            }
        }
#pragma warning restore CS1591
        private static SyncErrorsHandler _instance;

        private static SyncErrorsHandler _nninstance =>
            _instance ?? throw new NullReferenceException();
    }
}
