/*
 * Receives cache-client RPC actions and forwards them to a local CacheClientWorker. Constructing
 * an instance registers three numbered handlers with RPC. Each handler deserializes the incoming
 * bytes and calls the matching ICacheClient method on the static registered instance. That
 * instance then passes the event to the worker set by Initialize.
 */
using System;
using JetBrains.Annotations;
using DorviLin;
using DorviLin;
using Scheduler.Library.Cache;
using Scheduler.Proto;

namespace Scheduler.Library.RpcServices
{
    public sealed class CacheClientRpcImplementation : RpcService, ICacheClient
    {
        /// <summary>
        /// Stays null until Initialize runs, so every event that arrives before then is dropped by
        /// the null-conditional calls below.
        /// </summary>
        private CacheClientWorker? _localCacheWorker;

        public CacheClientRpcImplementation()
        {
            Register();
        }

        public void Initialize(CacheClientWorker localCacheWorker)
        {
            _localCacheWorker = localCacheWorker;
        }

        public void ActionOnReadyAsync(AppCommon app, AppCommon target, ReadyResponse ready)
        {
            // Only the IsReady flag of the response reaches the worker.
            _localCacheWorker?.ServerOnReadyAsync(ready.IsReady);
        }
        
        public void ActionOnTaskDefinitionEventAsync(AppCommon app, AppCommon target, TaskDefinitionEventArgs taskDefinitionEventArgs)
        {
            _localCacheWorker?.OnRpcTaskDefinitionEvent(taskDefinitionEventArgs);
        }

        public void ActionOnTaskRunEventAsync(AppCommon app, AppCommon target, TaskRunEventArgs taskRunEventArgs)
        {
            _localCacheWorker?.OnRpcTaskRunEvent(taskRunEventArgs);
        }
#pragma warning disable CS1591
        public void Action8327960972072347815(AppCommon app, AppCommon source, [CanBeNull] byte[] bytes_arg)
        {
            // When no bytes arrive, arg keeps its default value and is passed on unchanged.
            var arg = default(ReadyResponse);
            if (bytes_arg is {}) { arg = ReadyResponse.Deserialize(bytes_arg); };
            // Dispatches through the static _instance rather than this, so events land on
            // whichever instance registered first.
            _instance.ActionOnReadyAsync(app, source, arg);
        }

        public void Action15609173382988508765(AppCommon app, AppCommon source,
            [CanBeNull] byte[] bytes_arg)
        {
            var arg = default(TaskDefinitionEventArgs);
            if (bytes_arg is {}) { arg = TaskDefinitionEventArgs.Deserialize(bytes_arg); };
            _instance.ActionOnTaskDefinitionEventAsync(app, source, arg);
        }
        public void Action3739064934163635349(AppCommon app, AppCommon source, [CanBeNull] byte[] bytes_arg)
        {
            var arg = default(TaskRunEventArgs);
            if (bytes_arg is {}) { arg = TaskRunEventArgs.Deserialize(bytes_arg); };
            _instance.ActionOnTaskRunEventAsync(app, source, arg);
        }
        public void Register()
        {
            // Only the first instance registers. Later instances return here without taking the
            // lock, and the handlers keep pointing at the first one, so Initialize must be called
            // on that instance.
            if (_instance is {}) return;
            lock (RpcService.Mutex)
            {
                _instance = this;
                RPC.RegisterActionService(8327960972072347815, this.Action8327960972072347815);
                RPC.RegisterActionService(15609173382988508765, this.Action15609173382988508765);
                RPC.RegisterActionService(3739064934163635349, this.Action3739064934163635349);
            }
        }
#pragma warning restore CS1591
        private static CacheClientRpcImplementation _instance;

        private static CacheClientRpcImplementation _nninstance =>
            _instance ?? throw new NullReferenceException();
    }
}
