/*
 * Handles a remote request that switches locally referenced scheduled task definitions over to a
 * cloud project reference. The constructor calls Register, which stores a static instance and
 * binds a raw byte handler under a numeric request id. That handler deserializes LocalToCloudArgs
 * and calls RequestLocalToCloudAsync through the stored instance, then returns the resulting
 * ResultInfo as bytes. The request method gets local task definitions from CacheMasterWorker,
 * rewrites each Local one whose project file name matches the input path, and submits each rewrite
 * as a Modify event. Hosted-service start and stop do nothing.
 */
using Microsoft.Extensions.Hosting;
using DorviLin;
using static DorviLin.RPC;
using Scheduler.Library.Tasks;
using Scheduler.Proto;
using Scheduler.Service.Cache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Service.RpcServices;

public class LocalToCloudImplementation : RpcService, amazon.lib.ISchedulerLocalToCloud, IHostedService
{
    private readonly CacheMasterWorker _master;
    private static LocalToCloudImplementation _instance;

    /// <summary>
    /// Throws NullReferenceException until Register has stored an instance.
    /// </summary>
    private static LocalToCloudImplementation _nninstance => _instance ?? throw new NullReferenceException();

    public LocalToCloudImplementation(CacheMasterWorker master)
    {
        _master = master;
        Register();
    }

    /// <summary>
    /// Req/Resp pattern for checking currently new local file and posted to cloud
    /// </summary>
    public async Task<(Result, amazon.lib.ResultInfo)> RequestLocalToCloudAsync(
        AppCommon a, AppCommon b, vim.AppOp.Context ctx,
        vim.LocalToCloudArgs input)
    {
        // Names are compared without directory or extension, so "C:\proj\Plan.xml" gives "Plan"
        // and matches any Local definition whose project value also reduces to "Plan".
        string filename = Path.GetFileNameWithoutExtension(input.filePath);
        var (info, definitions) = await _master.GetLocalTaskDefinitionsAsync(ctx).ConfigureAwait(false);
        // A failed lookup or an empty list still returns Result.Ok, so any failure is carried only
        // in the ResultInfo.
        if (!info.IsOk || !(definitions?.Count > 0))
            return (Result.Ok, info);
        foreach(var def in definitions)
        {
            var cloudname = Path.GetFileNameWithoutExtension(def.Project.Value);
            if (def.Project.Schema != vim.ProjectReferenceSchema.Local)
                continue;
            if (cloudname != filename)
                continue;
            var clone = def;
            // The new reference points at the input's cloud uuid and records the change time in
            // UTC.
            clone.Project = new vim.ProjectReferenceV2
            {
                Schema = vim.ProjectReferenceSchema.Cloud,
                Value = input.uuid,
                ModifiedAt = DateTime.UtcNow,
            };
            // The sync flag and the user notification list are reset to the library defaults.
            clone.SyncProject = new TaskProperty { Value = TaskDefinition.SyncProjectDefault ? "true" : "false" };
            clone.UsersNotify.UsersNotifyListJson = JsonSerializer.Serialize(JsonUserNotifications.Default, Scheduler.Library.Constants.SerializerOptions);
            var taskdef = new TaskDefinitionEventArgs
            {
                Task = clone,
                Operation = TaskDefinitionOperationType.Modify,
            };
            // The returned info is that of the last submission, or of the lookup if nothing
            // matched.
            info = await _master.OnTaskDefinitionEventAsync(ctx, taskdef).ConfigureAwait(false);
            if(!info.IsOk) {
                amazon.lib.Log.Write($"RequestLocalToCloudAsync result: {info}");
                // The first failing modification stops the loop, and matches already submitted
                // stay modified.
                break;
            }
        }
        return (Result.Ok, info);
    }

    /// <summary>
    /// Nothing starts or stops here, because registration already happened in the constructor.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    => Task.CompletedTask;

    public async Task<(Result, byte[])> Request13887608300612252803(
        AppCommon app, AppCommon source, vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr,
        byte[] bytes_arg,
        IAsyncEnumerable<byte[]> bytes_enumerable)
    {
        var input = default(vim.LocalToCloudArgs);
        // With null bytes, input keeps its default value and is passed on unchanged.
        if(bytes_arg!=null)
            input = vim.LocalToCloudArgs.Deserialize(bytes_arg);
        (Result result, amazon.lib.ResultInfo info) = await ((amazon.lib.ISchedulerLocalToCloud)_nninstance)
            .RequestLocalToCloudAsync(app, source, ctx, input)
            .ConfigureAwait(false);
        // Only the ResultInfo is serialized, and the Result travels beside it.
        byte[] arg = amazon.lib.ResultInfo.SerializeToBytes(info);
        return (result, arg);
    }

    public void Register()
    {
        // Once an instance is stored, later constructions return here and keep the handler already
        // bound.
        if (_instance is not null)
            return;
        lock (Mutex)
        {
            _instance = this;
            RPC.RegisterRequestService(13887608300612252803ul, _nninstance.Request13887608300612252803);
        }
    }
}
