/*
 * Implements the cloud client over RPC by finding a running scheduler web connector app and
 * sending requests to it through an RPC proxy. The connector app is cached and searched for again
 * whenever the cached one is missing or disconnected. Each operation first resolves that app and
 * returns early, or reports NotReady, when none is found.
 */
namespace Scheduler.Library.Cloud;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using RPC = DorviLin.RPC;
using Scheduler.Proto.Web;

using Scheduler.Proto;
using vim;
using AppOp = vim.AppOp;

public class RpcCloudClient : ICloudClient
{
	/// <summary>
	/// RPC proxy created once in the constructor; each call passes the target app explicitly.
	/// </summary>
	private readonly ISchedulerWebSimulator _client;
	private AppCommon? _simulator;

	public RpcCloudClient()
	{
		_client = RPC.GetClient<ISchedulerWebSimulator>();
	}

	public AppCommon? SchedulerSimulator
	{
		get
		{
			// A cached app is reused only while connected; a null or disconnected cache falls
			// through to a fresh search.
			if (_simulator?.IsConnected == true)
				return _simulator;

			// The search result is cached even when null, so the next access searches again.
			return _simulator = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerWebConnector);
		}
	}

	public void RegisterListener(ICloudListener listener)
	{
		var sender = this.SchedulerSimulator;
		if (sender == null)
			return;

		_ = _client.RegisterListenerRequest(sender, sender, new AppOp.Context("регистрация клиента"));
	}

	/// <summary>
	/// Checking readiness may itself trigger the app search.
	/// </summary>
	public bool IsReady() => this.SchedulerSimulator != null;

	public Task<CloudProjectInfoResponse> GetProjectInfoAsync(AppOp.Context ctx, string projectId)
		=> throw new NotImplementedException();

	public async Task<TaskDefinitionEventsResponse> GetTaskDefinitionEventsAsync(AppOp.Context ctx, DateTime? timeStamp)
	{
		var simulator = this.SchedulerSimulator;
		if (simulator == null)
			return new TaskDefinitionEventsResponse(new ResultInfo(Result.NotReady), new List<TaskDefinitionEventArgs>());

		// A null timestamp is sent as the default DateTime value (MinValue).
		var syncPayload = new SyncPayload { SynchonizationTimeStamp = timeStamp ?? new DateTime() };

		var (response, value) = await _client.GetTaskDefinitionEventsRequest(simulator, simulator, new AppOp.Context("запрос"), syncPayload);

		// Any RPC result other than Ok yields an empty event list.
		var events = response == RPC.Result.Ok ? value.Events : new List<TaskDefinitionEventArgs>();

		return new TaskDefinitionEventsResponse(ResultInfo.Ok, events, DateTime.Now);
	}

	public Task<TaskRunEventsResponse> GetTaskRunEventsAsync(AppOp.Context ctx, DateTime? timeStamp)
		=> throw new NotImplementedException();

	public Task<ResultInfo> SendTaskDefinitionEventAsync(AppOp.Context ctx, TaskDefinitionEventArgs taskDefinitionEventArgs)
		=> throw new NotImplementedException();

	public Task<ResultInfo> SendTaskRunEventAsync(AppOp.Context ctx, TaskRunEventArgs taskRunEventArgs)
		=> throw new NotImplementedException();
}
