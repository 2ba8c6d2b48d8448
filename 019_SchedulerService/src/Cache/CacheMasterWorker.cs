/*
 * Keeps a local SQLite cache of task definitions, task runs and run messages, and syncs it both
 * ways with a cloud service. Local changes come in through OnTaskDefinitionEventAsync and
 * OnTaskRunEventAsync. Each runs on QueueDB inside a committed transaction, writes the table rows
 * and, for cloud items, adds a pending event row whose id is kept in _taskEventSessionSet. It then
 * calls TryStartCloudSync. CloudSync lets one loop run at a time under _cloudSyncAccessLocker;
 * each pass downloads remote events, merges unreachable or unavailable items, then uploads pending
 * events one by one. Start opens the database and sets Guard, Stop waits for an executing task and
 * closes both, and cloud readiness is a linked token source.
 */
using Scheduler.Library;
using Scheduler.Library.Cache;
using Scheduler.Library.Cloud;
using Scheduler.Library.Database;
using Scheduler.Library.Database.Migrations;
using Scheduler.Library.Database.Tables1;
using Scheduler.Library.Extensions;
using Scheduler.Library.Services;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using Scheduler.Service.RpcServices;
using Scheduler.Service.Workers;
using Scheduler.Service.Workers.CacheWorker;
using SQLite;
using vim;
using vim.AppOp;
using ralveto;
using ralveto.Utility;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using amazon.lib;
using PellaTia;
using DorviLin;
using TaskEvent = Scheduler.Proto.TaskDefinitionEventArgs;
using TaskDefinition = Scheduler.Proto.TaskDefinition;
using TaskRun = Scheduler.Proto.TaskRun;
using TaskRunMessage = Scheduler.Proto.TaskRunMessage;
using TaskRunHeader = Scheduler.Library.Database.Tables1.TaskRunHeader;
using TaskRunState = Scheduler.Library.Database.Tables1.TaskRunState;

using Microsoft.Extensions.Hosting;
using AppOp = vim.AppOp;
using Constants = Scheduler.Library.Constants;
using TaskSchedule = Scheduler.Library.Database.Tables1.TaskSchedule;
using TaskScheduleSkipCondition = Scheduler.Library.Database.Tables1.TaskScheduleSkipCondition;
using TaskSettings = Scheduler.Library.Database.Tables1.TaskSettings;
using TaskStatistics = Scheduler.Library.Database.Tables1.TaskStatistics;

namespace Scheduler.Service.Cache;

/// <summary>
/// Master cache worker: the hosted-service entry points start it, cloud notifier callbacks drive
/// synchronization, and the inherited ready/event machinery tells subscribers about cache state and
/// every applied change.
/// </summary>
public class CacheMasterWorker :
	AbstractCacheWorker,
	ICloudListener,
	ICacheMasterWorker,
	ICacheWorker,
	IHostedService
{
	/// <summary>
	/// Supplies CloudSyncOnNetworkErrorsTimeout, the pause CloudSync waits after a failed pass
	/// before it tries again.
	/// </summary>
	private readonly CacheMasterWorkerConfig _config;
	/// <summary>
	/// In-memory bookkeeping kept next to the event tables. ActiveTaskDefinitionEventIds and
	/// ActiveTaskRunEventIds hold event row ids created since the cloud last became ready; new
	/// local modifications may only merge into those rows. The Uploading maps tie a uuid to the
	/// event row being sent right now, so that row is not rewritten mid-upload.
	/// </summary>
	private readonly TaskEventSessionSet _taskEventSessionSet = new();
	/// <summary>
	/// Serializes Subscribe and Unsubscribe, so the three event handlers of one listener are added
	/// or removed together.
	/// </summary>
	private readonly object _lockSubscribe = new();
	/// <summary>
	/// Records sync requests that arrive while a pass is already running, so CloudSync runs one
	/// more pass. Its RetryToken also cuts short the back-off delay after a failed pass.
	/// </summary>
	private readonly RetryRequester _retryRequester = new();
	/// <summary>
	/// Single-slot semaphore, taken through CloudSyncLock, that guards every read and write of
	/// _syncRequested together with _retryRequester.
	/// </summary>
	private readonly SemaphoreSlim _cloudSyncAccessLocker = new(1, 1);
	private readonly Scheduler.Library.Cloud.ICloudClient _cloudClient;
	private readonly ICloudObserver _cloudObserver;
	/// <summary>
	/// Non-null and not cancelled exactly while the cloud is usable. It is linked to Guard.Token
	/// when created, and cancelling it aborts every context made by NewCloudContext.
	/// </summary>
	private CancellationTokenSource _cancellationTokenSourceCloudReady;
	private readonly CacheMasterRpcImplementation _rpcImplementation;
	/// <summary>
	/// Set by OnTaskStart and completed by OnTaskEnd; Stop awaits its task so the cache is not
	/// closed under a running task.
	/// </summary>
	private TaskCompletionSource _executingTaskTcs;
	/// <summary>
	/// True while one CloudSync loop owns synchronization; a second caller that finds it set only
	/// requests a retry and returns.
	/// </summary>
	private bool _syncRequested;

	//===============================================================

	private bool CloudIsReady =>
		_cancellationTokenSourceCloudReady is { IsCancellationRequested: false };

	/// <summary>
	/// When the source is null the property hands out an already-cancelled token, so cloud work
	/// started while the cloud is not ready is cancelled at once.
	/// </summary>
	private CancellationToken CancellationTokenCloudReady =>
		_cancellationTokenSourceCloudReady?.Token ?? new CancellationToken(true);

	/// <summary>
	/// Sync contexts carry the cloud-ready token, so losing the notifier or the cloud client
	/// cancels a pass that is in progress.
	/// </summary>
	private AppOp.Context NewCloudContext(string AppOpName) =>
		new(AppOpName, CancellationTokenCloudReady);

	//===============================================================

	public CacheMasterWorker(
		TasksDatabase database,
		ICloudClient cloudClient,
		ICloudObserver cloudObserver,
		CacheMasterRpcImplementation rpcImplementation,
		CacheMasterWorkerConfig config)
	{
		_cloudClient = cloudClient;
		_rpcImplementation = rpcImplementation;
		_cloudObserver = cloudObserver;
		_config = config;
		DB = database;
		// The cache's own ready transitions also go through OnNotifierReady, so becoming ready
		// after Start can start a cloud sync, provided the cloud client is ready too.
		ReadyChanged += OnNotifierReady;
	}

	//===============================================================
	//  ICloudListener
	//===============================================================

	public void OnNotifierReady(bool isNotifierReady)
	{
		// Nothing happens until Start has assigned a ready Guard, because the cloud token source
		// below is linked to Guard.Token.
		if (Guard?.IsReady != true)
			return;
		if (isNotifierReady && _cloudClient.IsReady())
		{
			// Already ready: a repeated ready notification must not replace the live token source
			// and cancel a sync that is running.
			if(_cancellationTokenSourceCloudReady?.IsCancellationRequested == false)
				return;
			_cancellationTokenSourceCloudReady = CancellationTokenSource.CreateLinkedTokenSource(Guard.Token);
			// Event ids from before this ready period are forgotten. Their rows stay pending, but
			// new local modifications no longer merge into them, and they are uploaded with their
			// timestamps kept. The clearing runs inside a DB transaction callback and writes
			// nothing.
			DB.TryTransactionRollback(_ =>
			{
				_taskEventSessionSet.ActiveTaskDefinitionEventIds.Clear();
				_taskEventSessionSet.ActiveTaskRunEventIds.Clear();
				return ResultInfo.Ok;
			});
			// A first sync runs right after the cloud becomes ready, so changes made while offline
			// are exchanged.
			TryStartCloudSync();
		}
		else
		{
			// A null or cancelled source already means "not ready", so repeated not-ready
			// notifications are ignored.
			if (_cancellationTokenSourceCloudReady?.IsCancellationRequested ?? true)
				return;
			// Cancelling first aborts in-flight cloud contexts; nulling afterwards makes
			// CloudIsReady false and CancellationTokenCloudReady hand out a cancelled token.
			_cancellationTokenSourceCloudReady.Cancel();
			_cancellationTokenSourceCloudReady = null;
		}
	}

	/// <summary>
	/// Remote changes are not applied here; the download pass of the next sync fetches them using
	/// the stored region timestamps.
	/// </summary>
	public void OnTaskDefinitionsCloudChanged() => TryStartCloudSync();

	public void OnTaskRunsCloudChanged() => TryStartCloudSync();

	public async Task<CloudProjectInfoResponse> GetCachedProjectInfoResult(AppOp.Context ctx, string projectId)
	{
		// Memoizes one lookup per project id in CloudProjectInfoCache.Current, which
		// RunCloudSyncOnce replaces at the start of every pass. Lookups are therefore shared
		// within one pass, including error responses, and refreshed on the next. The fetch uses
		// the context of the first caller; later callers await the same lazy value.
		var lazy = CloudProjectInfoCache.Current
			.GetOrAdd(projectId, pr => new CloudProjectInfoCache.AsyncLazy<CloudProjectInfoResponse>(() =>
				_cloudClient.GetProjectInfoAsync(ctx, pr)));
		return await lazy.Value;
	}
	//===============================================================
	//  ICacheMasterWorker
	//===============================================================

	public event Action RunTaskNowRequested;

	public void NotifyTaskRunEnqueued()
	{
		// Only raises RunTaskNowRequested; with no subscriber nothing happens.
		RunTaskNowRequested?.Invoke();
	}

	public void Subscribe(ICacheListener listener)
	{
		// Each call adds the listener's handlers again; subscribing the same listener twice makes
		// it receive every event twice until it is unsubscribed twice.
		lock (_lockSubscribe)
		{
			ReadyChanged += listener.ReadyChanged;
			TaskDefinitionEvent += listener.TaskDefinitionEvent;
			TaskRunEvent += listener.TaskRunEvent;
		}
	}

	public void Unsubscribe(ICacheListener listener)
	{
		lock (_lockSubscribe)
		{
			ReadyChanged -= listener.ReadyChanged;
			TaskDefinitionEvent -= listener.TaskDefinitionEvent;
			TaskRunEvent -= listener.TaskRunEvent;
		}
	}

	/// <summary>
	/// Polls until the cache is ready or the token is cancelled. It rechecks IsReady afterwards, so
	/// a cancelled token gives false. Any exception from the wait, cancellation included, also
	/// gives false.
	/// </summary>
	public async Task<bool> TryWaitCacheReady(TimeSpan timeout, CancellationToken token)
	{
		try
		{
			Log.Write("Waiting for master cache to be ready");
			await WaitHelper.WaitUntil(() => Task.FromResult(IsReady || token.IsCancellationRequested), timeout);
			if (!IsReady)
				return false;
			Log.Write("Master cache is ready");
			return true;
		}
		catch (OperationCanceledException)
		{
			return false;
		}
		catch (Exception e)
		{
			Log.Write(e.ToString());
			return false;
		}
	}

	/// <summary>
	/// Reports only whether the local cache is ready; cloud connectivity is not checked.
	/// </summary>
	public override ResultInfo CheckConnections()
	{
		if (!IsReady)
			return ResultInfo.ServerIsNotInitialized;
		return ResultInfo.Ok;
	}

	//===============================================================

	public async Task<(ResultInfo, List<TaskDefinition>)> GetLocalTaskDefinitionsAsync(AppOp.Context ctx)
	{
		// Returns an empty list with AccessDenied while not ready. Otherwise it reads the current
		// region's definitions on QueueDB through TryTransactionRollback and returns the list with
		// the transaction result.
		var result = new List<TaskDefinition>();
		if (!IsReady)
			return (new ResultInfo(Result.AccessDenied, Resources.Scheduler_CacheIsNotReady), result);

		var (_, res) = await Exec.Async(Guard, QueueDB, ctx, context =>
		{
			return Task.FromResult(DB.TryTransactionRollback(dbc =>
			{
				result.AddRange(GetTaskDefinitions(dbc, Constants.CurrentRegion));
				return ResultInfo.Ok;
			}));
		}, RevisionControl.ProcessAsyncExceptionInfo).ConfigureAwait(false);
		return (res, result);
	}

	/// <summary>
	/// Fails fast when not ready; otherwise the change is applied on QueueDB, and exceptions are
	/// mapped by RevisionControl.ProcessAsyncExceptionInfo.
	/// </summary>
	public override async Task<ResultInfo> OnTaskDefinitionEventAsync(AppOp.Context ctx, TaskDefinitionEventArgs args)
	{
		if (!IsReady)
			return new ResultInfo(Result.AccessDenied, Resources.Scheduler_CacheIsNotReady);

		var (_, res) = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
			.Do(context => ApplyTaskDefinitionEventInternal(context, args))
			.OnException(RevisionControl.ProcessAsyncExceptionInfo)
			.RunAsync();
		return res;
	}

	/// <summary>
	/// Cancellation and a missing uuid are checked before any write. Add receives args by ref,
	/// because it may replace args.Task with the stored definition. The raised event and any
	/// uploaded event then carry the merged values.
	/// </summary>
	private ResultInfo ApplyTaskDefinitionEventInternal(AppOp.Context ctx, TaskDefinitionEventArgs args)
	{
		var res = DB.TryTransactionCommit(dbc =>
		{
			if (ctx.CancellationToken.IsCancellationRequested)
				return ResultInfo.UserCancel;
			if (string.IsNullOrEmpty(args.Task.Uuid))
				return new ResultInfo(Result.InvalidQueryParameter, "eventTaskDefinition.Task.Uuid is empty");
			return args.Operation switch
			{
				TaskDefinitionOperationType.Add => AddTaskDefinition(ctx, dbc, ref args),
				TaskDefinitionOperationType.Modify => ModifyTaskDefinition(ctx, dbc, args),
				TaskDefinitionOperationType.Delete => DeleteTaskDefinition(ctx, dbc, args),
				_ => new ResultInfo(Result.InvalidQueryParameter, $"Unknown EventTaskDefinitionOp: {args.Operation}")
			};
		});

		// Only a change that was committed and actually changed something is raised to listeners;
		// only a cloud definition starts a sync.
		if (res.IsOk)
		{
			OnTaskDefinitionEventInternal(args.Cleared());
			if (args.Task.IsCloud)
				TryStartCloudSync();
		}
		else if (!res.IsSucceeded)
		{
			Log.Write($"DoEventTaskDefinition {args.Operation} result: {res}");
		}

		// NoChanges is reported to callers as Ok; real failures are passed on unchanged.
		if (!res.IsOkOrNoChanges)
			return res;
		return ResultInfo.Ok;
	}

	/// <summary>
	/// A uuid that already exists is accepted only when the existing row has no Region and the
	/// incoming task has a project uuid. Example: an existing row with Region null plus an incoming
	/// project uuid is adopted into the current region. With a null project uuid it is rejected as
	/// already existing.
	/// </summary>
	private ResultInfo AddTaskDefinition(AppOp.Context ctx, SQLiteConnection dbc, ref TaskEvent args)
	{
		var taskUuid = args.Task.Uuid;
		var existingRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskDefinition>()
			.FirstOrDefault(row => row.Uuid == taskUuid);
		if (existingRow != null)
		{
			if (args.Task.Project.Uuid == null || existingRow.Region != null)
				return new ResultInfo(Result.InvalidQueryParameter,
					$"eventTaskDefinition.Task.Uuid {args.Task.Uuid} already exist");
		}

		if (existingRow != null)
		{
			// Adopting a row gives it the current region and overwrites only project, additional
			// properties and notify-user data. The full stored definition is then read back into
			// args.Task, so the event holds the merged result.
			existingRow.Region = Constants.CurrentRegion?.ToString();
			dbc.Update(existingRow);
			Update(dbc, existingRow.Id, in args.Task,
				  TaskDefinitionFields.Project
				| TaskDefinitionFields.AdditionalProperties
				| TaskDefinitionFields.UsersNotify
				);
			args.Task = GetTaskDefinition(dbc, existingRow.Id);
		}
		else
		{
			// A new uuid gets its main row plus all six side-table rows keyed by the new id.
			Insert(dbc, in args.Task);
		}

		if (args.Task.IsCloud)
		{
			// Cloud definitions also get a pending Add event; its id is recorded as active so
			// later local modifications in this session can find it.
			var id = Insert(dbc, in args);
			_taskEventSessionSet.ActiveTaskDefinitionEventIds.Add(id);
		}

		return ResultInfo.Ok;
	}

	/// <summary>
	/// Writes only the flagged parts of the stored definition. For cloud tasks it merges the change
	/// into at most one pending Modify event per uuid.
	/// </summary>
	private ResultInfo ModifyTaskDefinition(AppOp.Context ctx, SQLiteConnection dbc, TaskDefinitionEventArgs args)
	{
		if (args.ModifiedFields == TaskDefinitionFields.None)
			return new ResultInfo(Result.InvalidQueryParameter, "eventTaskDefinition.Fields == EventTaskDefinitionField.None");

		var taskRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskDefinition>().FirstOrDefault(row => row.Uuid == args.Task.Uuid);
		if (taskRow == null)
			return new ResultInfo(Result.InvalidQueryParameter, $"eventTaskDefinition.Task.Uuid {args.Task.Uuid} not found");

		Update(dbc, taskRow.Id, in args.Task, args.ModifiedFields);

		if (args.Task.IsCloud)
		{
			// uploadingId stays at its default when nothing for this uuid is being uploaded.
			_taskEventSessionSet.UploadingTaskDefinitionEvents.TryGetValue(args.Task.Uuid, out var uploadingId);

			void EnqueueDefinitionEvent()
			{
				var id = Insert(dbc, in args);
				_taskEventSessionSet.ActiveTaskDefinitionEventIds.Add(id);
			}

			// The merge target must be a Modify event for this uuid that was created since the
			// cloud became ready and is not the row being uploaded. Rewriting a row already sent
			// would lose the new change when that row is deleted after upload.
			var untouchedEventRow = dbc.Table<TaskDefinitionEvent>()
				.FirstOrDefault(
					row => row.Id != uploadingId &&
						   row.Uuid == args.Task.Uuid &&
						   row.OperationType == TaskDefinitionOperationType.Modify &&
						   _taskEventSessionSet.ActiveTaskDefinitionEventIds.Contains(row.Id));
			// Update ORs the new flags into the pending event. Example: pending Name plus new
			// Schedule gives one event carrying Name|Schedule.
			if (untouchedEventRow != null)
				Update(dbc, untouchedEventRow.Id, in args);
			// Not found modifications, so insert it
			else
				EnqueueDefinitionEvent();
		}

		return ResultInfo.Ok;
	}

	/// <summary>
	/// Deletes the definition rows, then decides whether the cloud needs to hear about it.
	/// </summary>
	private ResultInfo DeleteTaskDefinition(AppOp.Context ctx, SQLiteConnection dbc, TaskDefinitionEventArgs args)
	{
		var taskRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskDefinition>().FirstOrDefault(row => row.Uuid == args.Task.Uuid);
		if (taskRow == null)
			return new ResultInfo(Result.InvalidQueryParameter, $"eventTaskDefinition.Task.Uuid {args.Task.Uuid} not found");

		DeleteTaskDefinition(dbc, taskRow.Id);

		if (args.Task.IsCloud)
		{
			_taskEventSessionSet.UploadingTaskDefinitionEvents.TryGetValue(args.Task.Uuid, out var uploadingId);

			void EnqueueDefinitionEvent()
			{
				var id = Insert(dbc, in args);
				_taskEventSessionSet.ActiveTaskDefinitionEventIds.Add(id);
			}

			// Looks for any pending Add event for the uuid, regardless of session.
			var untouchedEventRow = dbc.Table<TaskDefinitionEvent>()
				.FirstOrDefault(row => row.Uuid == args.Task.Uuid &&
									   row.OperationType == TaskDefinitionOperationType.Add);
			// Not found added event, so insert new delete event
			if (untouchedEventRow == null || uploadingId != default)
				EnqueueDefinitionEvent();
			// Delete all updates, because definition will deleted before cloud syncing. Don't sync this tasks
			else
				foreach (var eventRow in dbc.Table<TaskDefinitionEvent>().Where(row => row.Uuid == args.Task.Uuid))
					DeleteTaskDefinitionEvent(dbc, eventRow.Id);
		}

		return ResultInfo.Ok;
	}

	/// <summary>
	/// Captures the current Guard; the readiness check guards only this public entry.
	/// </summary>
	public override Task<ResultInfo> OnTaskRunEventAsync(
		AppOp.Context ctx,
		TaskRunEventArgs args)
	{
		if (!IsReady)
			return Task.FromResult(new ResultInfo(Result.AccessDenied, Resources.Scheduler_CacheIsNotReady));
		return OnTaskRunEventInternalAsync(Guard, ctx, args);
	}

	/// <summary>
	/// Takes the guard as a parameter so ValidateTaskRuns can queue events during Start, before
	/// Guard is assigned.
	/// </summary>
	private Task<ResultInfo> OnTaskRunEventInternalAsync(
		ResourceGuard guard,
		AppOp.Context ctx,
		TaskRunEventArgs args)
	{
		return ExecBuilder<ResultInfo>.With(guard, QueueDB, ctx)
			.Do(context => OnTaskRunEventInternal(context, args))
			.OnException(RevisionControl.ProcessAsyncExceptionInfo)
			.RunAsyncResultOnly();
	}
	/// <summary>
	/// Each operation checks the uuids it needs before any write, and cancellation is checked
	/// first. After commit it follows the same raise, sync, log and NoChanges-to-Ok pattern as the
	/// definition path.
	/// </summary>
	private ResultInfo OnTaskRunEventInternal(AppOp.Context ctx, TaskRunEventArgs args)
	{
		var res = DB.TryTransactionCommit(dbc =>
		{
			if (ctx.CancellationToken.IsCancellationRequested)
				return ResultInfo.UserCancel;
			return args.Operation switch
			{
				TaskRunOperationType.Add => IsEmpty(args.TaskRun.Uuid)
					? InvalidParameter("eventTaskRun.Task.Uuid is empty")
					: AddTaskRun(ctx, dbc, args),
				TaskRunOperationType.ModifyState => IsEmpty(args.TaskRun.Uuid)
					? InvalidParameter("eventTaskRun.Task.Uuid is empty")
					: ModifyTaskRunState(ctx, dbc, args),
				TaskRunOperationType.SetMessage => IsEmpty(args.Message.TaskRunUuid)
					? InvalidParameter("eventTaskRun.Message.TaskRunUuid is empty")
					: IsEmpty(args.Message.Uuid)
						? InvalidParameter("eventTaskRun.Message.Uuid is empty")
						: SetTaskRunMessage(ctx, dbc, args),
				_ => InvalidParameter($"Unknown EventTaskRunOp: {args.Operation}")
			};
		});

		if (res.IsOk)
		{
			OnTaskRunEventInternal(args.Cleared());
			if (args.TaskRun.IsCloud)
				TryStartCloudSync();
		}
		else if (!res.IsSucceeded)
		{
			Log.Write($"DoEventTaskRun {args.Operation} result: {res}");
		}

		if (!res.IsOkOrNoChanges)
			return res;
		return ResultInfo.Ok;

		static bool IsEmpty(string str) => string.IsNullOrEmpty(str);

		static ResultInfo InvalidParameter(string msg) => new ResultInfo(Result.InvalidQueryParameter, msg);
	}

	/// <summary>
	/// A run uuid that already exists is rejected. Otherwise the run is inserted, unless it
	/// duplicates a queued or running run of the same definition and was triggered manually.
	/// </summary>
	private ResultInfo AddTaskRun(AppOp.Context ctx, SQLiteConnection dbc, TaskRunEventArgs args)
	{
		var existTaskRun = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.FirstOrDefault(row => row.Uuid == args.TaskRun.Uuid);
		if (existTaskRun != null)
			return new ResultInfo(Result.SqliteUnknownError,
				string.Format(Resources.Scheduler_Error_TaskIsAlreadyQueued,
					args.TaskRun.Header.Definition.DisplayName));

		// Loads every queued or running run, then reads each one's header to match the definition
		// uuid; the first match decides.
		var rows = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.Where(row => row.StateEnum == TaskRunStateEnum.Running || row.StateEnum == TaskRunStateEnum.Queued)
			.ToList();

		var taskUuid = args.TaskRun.Header.Definition.Uuid;
		var foundRow = rows
			.FirstOrDefault(taskRun => dbc.Find<TaskRunHeader>(taskRun.Id).TaskUuid == taskUuid);
		var res = ResultInfo.Ok;

		// A duplicate is recorded as UserCancel with a warning message explaining the skip. res
		// carries a toast text naming the task.
		if (foundRow?.StateEnum is TaskRunStateEnum.Queued)
		{
			args.TaskRun.State.State = TaskRunStateEnum.UserCancel;
			args.Message = new TaskRunMessage
			{
				Level = MessageLevel.Warning,
				Message = Resources.Scheduler_TaskRun_TaskSkippedMessageTitle,
				Description = Resources.Scheduler_TaskRun_TaskSkippedMessage_TaskAlreadyRunningOrQueued,
				TaskRunUuid = args.TaskRun.Uuid
			};
			res = new ResultInfo(Result.AddEntityAlreadyExist, string.Format(Resources
				.Scheduler_ToastNotification_TaskAlreadyInTheQueue,
				args.TaskRun.Header.Definition.DisplayName));
		}
		else if (foundRow?.StateEnum is TaskRunStateEnum.Running)
		{
			args.TaskRun.State.State = TaskRunStateEnum.UserCancel;
			args.Message = new TaskRunMessage
			{
				Level = MessageLevel.Warning,
				Message = Resources.Scheduler_TaskRun_TaskSkippedMessageTitle,
				Description = Resources.Scheduler_TaskRun_TaskSkippedMessage_TaskAlreadyRunningOrQueued,
				TaskRunUuid = args.TaskRun.Uuid
			};
			res = new ResultInfo(Result.AddEntityAlreadyExist, string.Format(Resources
				.Scheduler_ToastNotification_TaskAlreadyRunning, args.TaskRun.Header.Definition.DisplayName));
		}

		// Only a manual trigger gets the AddEntityAlreadyExist result back, and nothing is
		// written. Other triggers still store the cancelled run and its message so the skip shows
		// in history.
		if(!res.IsOk)
		{
			if (args.TaskRun.Header.TriggerKind == TaskRunTriggerKind.Manual)
				return res;
		}

		// The run and any skip message are written in the same transaction.
		Insert(dbc, in args.TaskRun);
		if (args.Message != default)
			Insert(dbc, in args.Message);

		if (args.TaskRun.IsCloud)
		{
			var id = Insert(dbc, in args);
			_taskEventSessionSet.ActiveTaskRunEventIds.Add(id);
		}

		// Ok is returned even for a recorded skip, so the caller raises the event for the
		// cancelled run.
		return ResultInfo.Ok;
	}

	/// <summary>
	/// Update rewrites the run row and its state row; the header row is left as stored.
	/// </summary>
	private ResultInfo ModifyTaskRunState(AppOp.Context ctx, SQLiteConnection dbc, TaskRunEventArgs args)
	{
		var existingTaskRun = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.FirstOrDefault(t => t.Uuid == args.TaskRun.Uuid);
		if (existingTaskRun == null)
			return new ResultInfo(Result.InvalidQueryParameter, $"eventTaskRun.Task.Uuid {args.TaskRun.Uuid} not found");

		Update(dbc, existingTaskRun.Id, args.TaskRun);

		if (args.TaskRun.IsCloud)
		{
			_taskEventSessionSet.UploadingTaskRunEvents.TryGetValue(args.TaskRun.Uuid, out var uploadingId);

			void EnqueueRunEvent()
			{
				var id = Insert(dbc, in args);
				_taskEventSessionSet.ActiveTaskRunEventIds.Add(id);
			}

			// Same merging rule as for definitions. Because Update on a run event replaces the
			// whole body, the latest state overwrites the pending one instead of combining with
			// it.
			var untouchedEventRow = dbc.Table<TaskRunEvent>()
				.FirstOrDefault(x => x.Id != uploadingId && x.Uuid == args.TaskRun.Uuid &&
									 x.OperationType == TaskRunOperationType.ModifyState &&
									 _taskEventSessionSet.ActiveTaskRunEventIds.Contains(x.Id));
			if (untouchedEventRow != null)
				Update(dbc, untouchedEventRow.Id, in args);
			// Not found modifications, so insert it
			else
				EnqueueRunEvent();
		}

		return ResultInfo.Ok;
	}

	/// <summary>
	/// Both the run and a new message uuid are required. Every message gets its own event, with no
	/// merging.
	/// </summary>
	private ResultInfo SetTaskRunMessage(AppOp.Context ctx, SQLiteConnection dbc, TaskRunEventArgs args)
	{
		var taskRunRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>().FirstOrDefault(row => row.Uuid == args.Message.TaskRunUuid);
		if (taskRunRow == null)
			return new ResultInfo(Result.InvalidQueryParameter, $"eventTaskRun.Message.TaskRunUuid {args.Message.TaskRunUuid} not found");

		{
			var msgRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskRunMessage>().FirstOrDefault(row => row.Uuid == args.Message.Uuid);
			if (msgRow != null)
				return new ResultInfo(Result.InvalidQueryParameter, $"eventTaskRun.Message.Uuid {args.Message.Uuid} already exist");
		}

		Insert(dbc, in args.Message);

		// The cloud test here is the stored run's Region rather than IsCloud.
		if (taskRunRow.Region != null)
		{
			// The stored run is copied into args.TaskRun so the queued event carries the run's
			// identity; the region is looked up by that uuid on insert.
			taskRunRow.Get(ref args.TaskRun);
			var id = Insert(dbc, in args);
			_taskEventSessionSet.ActiveTaskRunEventIds.Add(id);
		}

		return ResultInfo.Ok;
	}

	public async Task<ResultInfo> DeleteTaskRunsAsync(AppOp.Context ctx, DateTime until)
	{
		if (!IsReady)
			return new ResultInfo(Result.AccessDenied, Resources.Scheduler_CacheIsNotReady);

		var res = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
			.Do(context => DeleteTaskRuns(context, until))
			.OnException(RevisionControl.ProcessAsyncExceptionInfo)
			.RunAsyncResultOnly();
		return res;
	}

	/// <summary>
	/// since is the minimum date, so every finished run dated up to until is removed. Queued and
	/// running runs are always kept.
	/// </summary>
	private ResultInfo DeleteTaskRuns(AppOp.Context ctx, DateTime until)
	{
		var rez = DB.TryTransactionCommit(dbc =>
		{
			var since = DateTime.MinValue;
			var tasks = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
				.Where(t => t.StateEnum != TaskRunStateEnum.Queued && t.StateEnum != TaskRunStateEnum.Running).ToList()
				.Select(r => (Id: r.Id, TaskRun: GetTaskRun(dbc, r.Id)))
				.Where(t => // It's completed TaskRun and it's within the date range
					t.TaskRun.State.StartTime != default
						? t.TaskRun.State.StartTime.Date >= since && t.TaskRun.State.StartTime.Date <= until
						: t.TaskRun.Header.ScheduledTime.Date >= since && t.TaskRun.Header.ScheduledTime.Date <= until)
				.ToDictionary(t => t.Id, t => t.TaskRun);

			foreach (var (id, tr) in tasks)
			{
				if (ctx.CancellationToken.IsCancellationRequested)
					return ResultInfo.UserCancel;
				// Messages are keyed by run uuid, not row id, so they are deleted separately
				// before the three run rows.
				dbc.Table<Scheduler.Library.Database.Tables1.TaskRunMessage>().Delete(row => row.TaskRunUuid == tr.Uuid);
				DeleteTaskRun(dbc, id);
			}

			return ResultInfo.Ok;
		});
		return rez;
	}

	/// <summary>
	/// Exceptions inside the read are logged and turned into an error result. The caller only ever
	/// gets a list, which is empty after an error, so an error and "nothing timed out" look the
	/// same.
	/// </summary>
	public List<TaskRun> GetTaskRunsByTimeout(AppOp.Context ctx, TimeSpan timeout)
	{
		var failedTask = new List<TaskRun>();
		var res = DB.TryTransactionCommit(dbc =>
		{
			try
			{
				failedTask.AddRange(GetTimedOutTaskRuns(dbc, timeout));
				return ResultInfo.Ok;
			}
			catch (Exception e)
			{
				Log.Write(e.Message);
				return new ResultInfo(Result.SqliteUnknownError, e.Message);
			}
		});
		if (!res.IsOk)
		{
			Log.Write(res.info);
		}

		return failedTask;
	}

	/// <summary>
	/// Builds a localized timeout message from limitRunTime and fails the run with it; every
	/// exception is logged and swallowed.
	/// </summary>
	public async Task FailTaskWithMessage(AppOp.Context ctx, TaskRun proto, TimeSpan limitRunTime)
	{
		try
		{
			LocalizedString message = new LocalizedString(string.Format(Resources.Scheduler_Timeout_TaksRunQueue,
				limitRunTime.ConvertToString(false)));
			await FailTaskWithMessage(ctx, proto, message);
		}
		catch (Exception e)
		{
			Log.WriteException($"{nameof(CacheMasterWorker)}.{nameof(FailTaskWithMessage)}", e);
		}
	}

	/// <summary>
	/// The run is first moved to Failure through the inherited SwitchTaskRunState, then an Error
	/// message is added through the normal SetMessage path. The message therefore gets the same
	/// validation and cloud upload. A null message skips that second step.
	/// </summary>
	private async Task FailTaskWithMessage(AppOp.Context ctx, TaskRun proto, LocalizedString message = null)
	{
		var taskRun = new Library.Tasks.TaskRun(proto) { StartTime = DateTime.Now };
		Log.Write($"Failed task run {taskRun.Uuid} message: {message}");

		await SwitchTaskRunState(taskRun, TaskRunStateEnum.Failure);
		if (message == null)
			return;

		var newMessage = new Library.Tasks.TaskRunMessage(proto.Uuid, MessageLevel.Error, message);
		var r = await OnTaskRunEventAsync(ctx, new TaskRunEventArgs()
		{
			Operation = TaskRunOperationType.SetMessage,
			Message = newMessage.ToProto()
		});
		if (!r.IsOk)
			Log.Write(r.info);
	}

	//===============================================================

	private static long Insert(SQLiteConnection dbc, in TaskDefinition td)
	{
		// The main row is inserted first because its generated Id keys all six side-table rows;
		// DeleteTaskDefinition must remove the same seven tables.
		var row = new Scheduler.Library.Database.Tables1.TaskDefinition(in td);
		dbc.Insert(row);
		dbc.Insert(new TaskDefinitionBody(row.Id, in td));
		dbc.Insert(new TaskSchedule(row.Id, in td));
		dbc.Insert(new TaskScheduleSkipCondition(row.Id, in td));
		dbc.Insert(new TaskAdditionalProperties(row.Id, in td));
		dbc.Insert(new TaskSettings(row.Id, in td));
		dbc.Insert(new TaskStatistics(row.Id, in td));
		return row.Id;
	}

	private static void Update(
		SQLiteConnection dbc,
		long id,
		in TaskDefinition td,
		TaskDefinitionFields fields)
	{
		// The header, project, name, alias, custom action and notify-user parts share one
		// TaskDefinitionBody row. It is read back, only the flagged parts are overwritten, and it
		// is written again. Example: Name|Schedule replaces DisplayName in the body and rewrites
		// the TaskSchedule row.
		if ((fields & (TaskDefinitionFields.Header
					   | TaskDefinitionFields.Project
					   | TaskDefinitionFields.Name
					   | TaskDefinitionFields.Alias
					   | TaskDefinitionFields.CustomActions
					   | TaskDefinitionFields.UsersNotify)) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskDefinitionBody>(id).Get(ref _);
			if (fields.HasFlag(TaskDefinitionFields.Header))
				_.Header = td.Header;
			if (fields.HasFlag(TaskDefinitionFields.Project))
				_.Project = td.Project;
			if (fields.HasFlag(TaskDefinitionFields.Name))
				_.DisplayName = td.DisplayName;
			if (fields.HasFlag(TaskDefinitionFields.Alias))
				_.Alias = td.Alias;
			if (fields.HasFlag(TaskDefinitionFields.CustomActions))
				_.CustomActions = td.CustomActions;
			if (fields.HasFlag(TaskDefinitionFields.UsersNotify))
				_.UsersNotify = td.UsersNotify;
			dbc.Update(new TaskDefinitionBody(id, in _));
		}

		// Every other flag maps to a whole side-table row rebuilt from td.
		if (fields.HasFlag(TaskDefinitionFields.Schedule))
			dbc.Update(new TaskSchedule(id, in td));
		if (fields.HasFlag(TaskDefinitionFields.SkipCondition))
			dbc.Update(new TaskScheduleSkipCondition(id, in td));
		if (fields.HasFlag(TaskDefinitionFields.AdditionalProperties))
			dbc.Update(new TaskAdditionalProperties(id, in td));
		if (fields.HasFlag(TaskDefinitionFields.Settings))
			dbc.Update(new TaskSettings(id, in td));
		if (fields.HasFlag(TaskDefinitionFields.Statistics))
			dbc.Update(new TaskStatistics(id, in td));
	}

	/// <summary>
	/// Like Update, but it compares each flagged part with what is stored using IsCloudEquals,
	/// clears flags whose values already match and writes only what differs. The returned flags are
	/// the parts actually changed. Example: Name|Schedule with an identical name returns Schedule.
	/// </summary>
	private static TaskDefinitionFields UpdateFromCloud(
		SQLiteConnection dbc,
		long id,
		in TaskDefinition td,
		TaskDefinitionFields fields)
	{
		if ((fields & (TaskDefinitionFields.Header
					   | TaskDefinitionFields.Project
					   | TaskDefinitionFields.Name
					   | TaskDefinitionFields.Alias
					   | TaskDefinitionFields.CustomActions
					   | TaskDefinitionFields.UsersNotify)) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskDefinitionBody>(id).Get(ref _);
			var changed = false;
			if ((fields & TaskDefinitionFields.Header) != 0)
				if (_.IsCloudEquals(in td, TaskDefinitionFields.Header))
					fields &= ~TaskDefinitionFields.Header;
				else
				{
					changed = true;
					_.Header = td.Header;
				}
			if ((fields & TaskDefinitionFields.Project) != 0)
				if (_.IsCloudEquals(in td, TaskDefinitionFields.Project))
					fields &= ~TaskDefinitionFields.Project;
				else
				{
					changed = true;
					_.Project = td.Project;
				}
			if ((fields & TaskDefinitionFields.Name) != 0)
				if (_.IsCloudEquals(in td, TaskDefinitionFields.Name))
					fields &= ~TaskDefinitionFields.Name;
				else
				{
					changed = true;
					_.DisplayName = td.DisplayName;
				}
			if ((fields & TaskDefinitionFields.Alias) != 0)
				if (_.IsCloudEquals(in td, TaskDefinitionFields.Alias))
					fields &= ~TaskDefinitionFields.Alias;
				else
				{
					changed = true;
					_.Alias = td.Alias;
				}
			if ((fields & TaskDefinitionFields.CustomActions) !=
				0)
				if (_.IsCloudEquals(in td, TaskDefinitionFields.CustomActions))
					fields &= ~TaskDefinitionFields.CustomActions;
				else
				{
					changed = true;
					_.CustomActions = td.CustomActions;
				}
			if ((fields & TaskDefinitionFields.UsersNotify) !=
				0)
				if (_.IsCloudEquals(in td, TaskDefinitionFields.UsersNotify))
					fields &= ~TaskDefinitionFields.UsersNotify;
				else
				{
					changed = true;
					_.UsersNotify = td.UsersNotify;
				}
			// The body row is written once, and only when at least one body field really changed.
			if (changed)
				dbc.Update(new TaskDefinitionBody(id, in _));
		}

		if ((fields & TaskDefinitionFields.Schedule) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskSchedule>(id).Get(ref _);
			if (_.IsCloudEquals(in td, TaskDefinitionFields.Schedule))
				fields &= ~TaskDefinitionFields.Schedule;
			else
				dbc.Update(new TaskSchedule(id, in td));
		}

		if ((fields & TaskDefinitionFields.SkipCondition) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskScheduleSkipCondition>(id).Get(ref _);
			if (_.IsCloudEquals(in td, TaskDefinitionFields.SkipCondition))
				fields &= ~TaskDefinitionFields.SkipCondition;
			else
				dbc.Update(new TaskScheduleSkipCondition(id, in td));
		}

		if ((fields & TaskDefinitionFields.AdditionalProperties) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskAdditionalProperties>(id).Get(ref _);
			if (_.IsCloudEquals(in td, TaskDefinitionFields.AdditionalProperties))
				fields &= ~TaskDefinitionFields.AdditionalProperties;
			else
				dbc.Update(new TaskAdditionalProperties(id, in td));
		}

		if ((fields & TaskDefinitionFields.Settings) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskSettings>(id).Get(ref _);
			if (_.IsCloudEquals(in td, TaskDefinitionFields.Settings))
				fields &= ~TaskDefinitionFields.Settings;
			else
				dbc.Update(new TaskSettings(id, in td));
		}

		if ((fields & TaskDefinitionFields.Statistics) != 0)
		{
			var _ = default(TaskDefinition);
			dbc.Find<TaskStatistics>(id).Get(ref _);
			if (_.IsCloudEquals(in td, TaskDefinitionFields.Statistics))
				fields &= ~TaskDefinitionFields.Statistics;
			else
				dbc.Update(new TaskStatistics(id, in td));
		}

		return fields;
	}

	private static void DeleteTaskDefinition(SQLiteConnection dbc, long id)
	{
		dbc.Delete<Scheduler.Library.Database.Tables1.TaskDefinition>(id);
		dbc.Delete<TaskDefinitionBody>(id);
		dbc.Delete<TaskSchedule>(id);
		dbc.Delete<TaskScheduleSkipCondition>(id);
		dbc.Delete<TaskAdditionalProperties>(id);
		dbc.Delete<TaskSettings>(id);
		dbc.Delete<TaskStatistics>(id);
	}

	/// <summary>
	/// The event row and its body row share the generated id, so both must be deleted together.
	/// </summary>
	private static long Insert(SQLiteConnection dbc, in TaskEvent etd)
	{
		var row = new TaskDefinitionEvent(in etd);
		dbc.Insert(row);
		dbc.Insert(new TaskDefinitionEventBody(row.Id, in etd));
		return row.Id;
	}

	/// <summary>
	/// Merges a new modification into a pending event: flagged fields are copied over, and the flag
	/// set becomes the union of old and new.
	/// </summary>
	private static void Update(SQLiteConnection dbc, long id, in TaskEvent etd)
	{
		var task = GetTaskDefinitionEvent(dbc, id);
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Header))
			task.Task.Header = etd.Task.Header;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Project))
			task.Task.Project = etd.Task.Project;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Name))
			task.Task.DisplayName = etd.Task.DisplayName;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Alias))
			task.Task.Alias = etd.Task.Alias;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.CustomActions))
			task.Task.CustomActions = etd.Task.CustomActions;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.UsersNotify))
			task.Task.UsersNotify = etd.Task.UsersNotify;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Schedule))
			task.Task.Schedule = etd.Task.Schedule;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.SkipCondition))
			task.Task.SkipCondition = etd.Task.SkipCondition;
		// The AdditionalProperties flag carries SyncProject inside the event.
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.AdditionalProperties))
			task.Task.SyncProject = etd.Task.SyncProject;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Settings))
			task.Task.Settings = etd.Task.Settings;
		if (etd.ModifiedFields.HasFlag(TaskDefinitionFields.Statistics))
			task.Task.Statistics = etd.Task.Statistics;

		var oldFields = task.ModifiedFields;
		task.ModifiedFields |= etd.ModifiedFields;
		dbc.Update(new TaskDefinitionEventBody(id, in task));
		// The event row keeps a copy of the flags, so it is rewritten only when the union added a
		// flag.
		if (oldFields != task.ModifiedFields)
			dbc.Update(new TaskDefinitionEvent(id, in task));
	}

	private static void DeleteTaskDefinitionEvent(SQLiteConnection dbc, long id)
	{
		dbc.Delete<TaskDefinitionEvent>(id);
		dbc.Delete<TaskDefinitionEventBody>(id);
	}

	/// <summary>
	/// The run row's generated Id keys its header and state rows.
	/// </summary>
	public static long Insert(SQLiteConnection dbc, in TaskRun tr)
	{
		var row = new Scheduler.Library.Database.Tables1.TaskRun(in tr);
		dbc.Insert(row);
		dbc.Insert(new TaskRunHeader(row.Id, in tr));
		dbc.Insert(new TaskRunState(row.Id, in tr));
		return row.Id;
	}

	public static void Update(SQLiteConnection dbc, long id, in TaskRun tr)
	{
		// The header row is not touched; header changes from the cloud are written separately.
		dbc.Update(new Scheduler.Library.Database.Tables1.TaskRun(id, in tr));
		dbc.Update(new TaskRunState(id, in tr));
	}

	private static long Insert(SQLiteConnection dbc, in TaskRunMessage trm)
	{
		var row = new Scheduler.Library.Database.Tables1.TaskRunMessage(in trm);
		dbc.Insert(row);
		return row.Id;
	}

	private static long Insert(SQLiteConnection dbc, in TaskRunEventArgs etr)
	{
		// The event takes its Region from the stored run, or null when no run has that uuid.
		// UploadWorker selects only rows whose Region equals the current region.
		var taskRunUuid = etr.TaskRunUuid;
		var region = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.FirstOrDefault(t => t.Uuid == taskRunUuid)?.Region;
		var row = new TaskRunEvent(in etr) { Region = region };
		dbc.Insert(row);
		dbc.Insert(new TaskRunEventBody(row.Id, in etr));
		return row.Id;
	}

	private static void Update(SQLiteConnection dbc, long id, in TaskRunEventArgs etr)
	{
		// Only the body is replaced; the event row keeps its original region and operation type.
		dbc.Update(new TaskRunEventBody(id, in etr));
	}

	private static void DeleteTaskRunEvent(SQLiteConnection dbc, long id)
	{
		dbc.Delete<TaskRunEvent>(id);
		dbc.Delete<TaskRunEventBody>(id);
	}

	private static void DeleteTaskRun(SQLiteConnection dbc, long id)
	{
		// Messages are not removed here; DeleteTaskRuns deletes them itself, and
		// MergeUnreachableTaskRun moves them to another run.
		dbc.Delete<TaskRunHeader>(id);
		dbc.Delete<TaskRunState>(id);
		dbc.Delete<Scheduler.Library.Database.Tables1.TaskRun>(id);
	}

	private static void DeleteTaskRun(SQLiteConnection dbc, string uuid)
	{
		var row = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>().FirstOrDefault(t => t.Uuid == uuid);
		// An unknown uuid is a no-op.
		if (row == null)
			return;
		DeleteTaskRun(dbc, row.Id);
	}

	//===============================================================

	private static DateTime Max(DateTime i1, DateTime i2) => i1 >= i2 ? i1 : i2;

	private static DateTime Max(DateTime i1, DateTime i2, DateTime i3) => Max(Max(i1, i2), i3);

	/// <summary>
	/// Returns the first enabled definition, in list order, whose next scheduled time has already
	/// passed, or null. The result is not the earliest due task.
	/// </summary>
	public async Task<UpcomingTask> GetNextScheduledTask()
	{
		if (Guard?.IsReady != true)
			return null;

		var (rez, tasks) = await GetTaskDefinitionsAsync(Guard.NewContext("EnqueueWorker"));
		if (!rez.IsOk)
			return null;

		var thresholdDate = DateTime.Now - EnqueueWorker.LowEdge;
		foreach (var task in tasks)
		{
			try
			{
				if (!task.Schedule.Enabled)
					continue;
				var projectRef = task.Project;
				// Definitions whose project is unavailable, or a cloud project still loading, are
				// skipped for now and checked again on the next call.
				var on = RevisionControl.GetProjectItemProvider(projectRef);
				if (on.IsUnavailable)
				{
					Log.Write($"{projectRef} is unavailable; skip enqueue");
					continue;
				}
				if (on is { IsCloudProject: true, IsFinished: false, ProjectItem: null })
				{
					Log.Write($"{projectRef} may be unavailable; skip enqueue for now");
					continue;
				}

				ISchedulerTask parsedTask;
				try
				{
					parsedTask = TaskConverter.ParseProto(task);
					// A definition that fails to parse or has an unsupported configuration is
					// skipped; parse errors are only logged.
					if (parsedTask.HasNotSupportedConfiguration())
						continue;
				}
				catch (Exception e)
				{
					Log.Write($"{nameof(GetNextScheduledTask)} : {e}");
					continue;
				}

				var lastTaskRunTime = GetLastTaskRunTime(task.Uuid) ?? DateTime.MinValue;
				// Scheduling never goes back further than the latest of: last run, now minus
				// EnqueueWorker.LowEdge, and creation time.
				var lastDateTime = Max(lastTaskRunTime, thresholdDate, task.Header.CreatedAt);

				var schedule = parsedTask.Schedule.Value.Cast<Schedule>();
				// The search starts one minute after that point, so a run scheduled exactly then
				// is not found again.
				var nextTime = schedule.GetNextTimes(lastDateTime + TimeSpan.FromMinutes(1), DateTime.MaxValue, 1)
					.FirstOrDefault();

				// The task is due only if its next time lies between lastDateTime and now.
				// Example: last run 10:00, hourly schedule, LowEdge 30 min and now 11:05 give
				// lastDateTime 10:35 and next 11:00, so it is due. At 10:50 it is not yet due.
				if (nextTime > DateTime.Now || nextTime <= lastDateTime)
					continue;
				var upcomingTask = TaskConverter.TryParseProto(task);
				if (upcomingTask != null)
					return new UpcomingTask(nextTime, upcomingTask);
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
			}
		}

		return null;
	}

	/// <summary>
	/// Takes the newest run header for the uuid by scheduled time; when there is none it returns
	/// the minimum date.
	/// </summary>
	private DateTime? GetLastTaskRunTime(string taskUuid)
	{
		var lastTaskRunDateTime = DateTime.MinValue;
		DB.TryTransactionRollback(dbc =>
		{
			var lastTaskRunHeader = dbc.Table<TaskRunHeader>()
				.OrderByDescending(trh => trh.ScheduledTime)
				.FirstOrDefault(trh => trh.TaskUuid == taskUuid);
			if (lastTaskRunHeader != null)
				lastTaskRunDateTime = lastTaskRunHeader.ScheduledTimeDateTime;
			return ResultInfo.Ok;
		});
		return lastTaskRunDateTime;
	}

	/// <summary>
	/// Reads the next run through the inherited GetNextTaskRun and changes nothing; the run stays
	/// in the table.
	/// </summary>
	public bool TryDequeue(out Library.Tasks.TaskRun taskRun)
	{
		TaskRun? retrieved = null;
		DB.TryTransactionRollback(dbc =>
		{
			retrieved = GetNextTaskRun(dbc);
			return ResultInfo.Ok;
		});
		taskRun = retrieved == null ? null : new Library.Tasks.TaskRun(retrieved.Value);
		return taskRun != null;
	}

	/// <summary>
	/// Runs the timestamp migration step on every Start, with the converter's maximum timestamp as
	/// its limit.
	/// </summary>
	private static void ValidateTimestamps(TasksDatabase db)
	{
		db.TryTransactionCommit(dbc =>
		{
			M3_StoreTimestampsInCache.Do(dbc, Constants.UnixToDateTimeConverterInstance.MaxPossibleTimestamp);
			return ResultInfo.Ok;
		});
	}

	private void ValidateTaskRuns(AppOp.Context context, AppOp.ResourceGuard guard)
	{
		// Only does work while Guard is unassigned, which is the case when Start calls it just
		// before setting Guard.
		if (Guard != null)
			return;

		// Marks a run as failed and adds an error message saying the service stopped. Both go
		// through the normal run-event path using the guard passed in.
		void ReportRunFailed(Library.Tasks.TaskRun tr)
		{
			tr.StateEnum = TaskRunStateEnum.Failure;
			var arg = new TaskRunEventArgs
			{
				Operation = TaskRunOperationType.ModifyState,
				TaskRun = tr.ToProto(),
			};
			OnTaskRunEventInternalAsync(guard, context, arg);
			var messageArguments = new TaskRunEventArgs
			{
				Operation = TaskRunOperationType.SetMessage,
				Message = new TaskRunMessage
				{
					Level = MessageLevel.Error,
					Message = Resources.Scheduler_RunError_ServiceStopped,
					Uuid = Guid.NewGuid().ToString(),
					TaskRunUuid = tr.Uuid,
					When = DateTime.Now
				}
			};
			OnTaskRunEventInternalAsync(guard, context, messageArguments);
		}

		// Runs still Running at start-up cannot still be executing, so each one is reported as
		// failed.
		var runningTasks = GetRunningTaskRuns().Select(tr => new Library.Tasks.TaskRun(tr));
		var runningButQueuedTasks = runningTasks
			.Where(tr => tr.StateEnum == TaskRunStateEnum.Running);
		foreach (var taskRun in runningButQueuedTasks)
			ReportRunFailed(taskRun);
	}
	/// <summary>
	/// Stores the average of the last 10 runs, cut to whole seconds (93.7 s becomes 93). It is
	/// saved as a Statistics-only Modify, so cloud tasks also queue an upload.
	/// </summary>
	public async Task<ResultInfo> UpdateAverageDuration(AppOp.Context context, string uuid)
	{
		var (rezInfo, taskDefinitionOpt) = await GetTaskDefinitionAsync(context, uuid);
		if (taskDefinitionOpt == null)
		{
			// A definition that is missing or unreadable is reported as ProjectNotFound.
			return new ResultInfo(Result.ProjectNotFound, Resources.Scheduler_UnableToCalcAvgDuration);
		}
		(ResultInfo resultInfo, TimeSpan time) = await GetAverageDurationLastNTaskRun(context, uuid, 10);
		if (!resultInfo.IsOk)
		{
			return new ResultInfo(Result.TableIsNotSetupOrCorrupt, Resources.Scheduler_UnableToCalcAvgDuration);
		}

		var task = taskDefinitionOpt.Value;
		task.Statistics.AverageDurationInSec = (int)time.TotalSeconds;
		task.Statistics.ModifiedAt = DateTime.Now;
		var taskDefinitionEventArgs = new TaskEvent()
		{
			Task = task,
			Operation = TaskDefinitionOperationType.Modify,
			ModifiedFields = TaskDefinitionFields.Statistics
		};
		// The event is applied under a new context, not the caller's, so cancelling the caller
		// does not stop it.
		var res = await OnTaskDefinitionEventAsync(new AppOp.Context("ExportScheduler"), taskDefinitionEventArgs);
		return res;
	}

	// ===============
	// Download worker
	// ===============

	private async Task<ResultInfo> DownloadWorker(AppOp.Context ctx)
	{
		// Ensures the current region has a timestamp row. That row holds where the last definition
		// and run downloads stopped.
		var stampRegion = default(TimeStampRegion);
		var stampRrez = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
			.Do(context => TimeStampRegionManager.EnsureTimeStampRegion(DB, context, Constants.CurrentRegion.ToString(),
				out stampRegion)).OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly()
			.ConfigureAwait(false);

		if (!stampRrez.IsOkOrNoChanges) return stampRrez;

		if (stampRegion == null) return new ResultInfo(Result.SqliteUnknownError, $"{nameof(stampRegion)} == null");

		// Downloads definition events since the stored definition timestamp; any error stops the
		// pass before anything is applied.
		var (tdErr, listTaskEvents, syncTimeTaskEvents) = await _cloudClient
			.GetTaskDefinitionEventsAsync(ctx, stampRegion.TaskDefinitionsDateTime)
			.ConfigureAwait(false);
		if (!tdErr.IsOk)
			return tdErr;

		if (ctx.CancellationToken.IsCancellationRequested)
			return ResultInfo.UserCancel;

		var tdApplyRez = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
			.Do(context => ApplyTaskDefinitionEventsFromCloud(context, listTaskEvents, syncTimeTaskEvents))
			.OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly().ConfigureAwait(false);
		if (!tdApplyRez.IsOk)
			return tdApplyRez;

		// Get last TRE only depending on LoadLatestHistoryInDays and last processing datetime.
		var latestPeriod = stampRegion.TaskRunsDateTime;
		try
		{
			var regLatestPeriod = Utils.RegGetDword("Scheduler", "LoadLatestHistoryInDays", null);
			if (stampRegion.TaskRuns == 0 && regLatestPeriod is >= 0)
				latestPeriod = DateTime.Today - TimeSpan.FromDays(regLatestPeriod.Value);
		}
		catch
		{
		}

		// Run events are fetched only after the definition events have been applied.
		var (teErr, listTaskRunEvents, syncTimeTaskRunEvents) = await _cloudClient
			.GetTaskRunEventsAsync(ctx, latestPeriod)
			.ConfigureAwait(false);
		if (!teErr.IsOk)
			return teErr;

		if (ctx.CancellationToken.IsCancellationRequested)
			return ResultInfo.UserCancel;

		var trApplyRez = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
			.Do(context => ApplyTaskRunEventsFromCloud(context, listTaskRunEvents, syncTimeTaskRunEvents))
			.OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly().ConfigureAwait(false);
		if (!trApplyRez.IsOk)
			return trApplyRez;

		return ResultInfo.Ok;
	}

	/// <summary>
	/// Applies all downloaded definition events in one transaction and stops at the first failure.
	/// The stored timestamp moves to syncTime only when every event succeeded, so a failed batch is
	/// fetched again next pass.
	/// </summary>
	private ResultInfo ApplyTaskDefinitionEventsFromCloud(AppOp.Context ctx,
		List<TaskEvent> taskEvents,
		DateTime? syncTime)
	{
		var postList = new List<TaskDefinitionEventArgs>();
		var res = DB.TryTransactionCommit(dbc =>
		{
			var retVal = TaskDefinitionEventChangedResult.Default;
			foreach (var e in taskEvents)
			{
				if (ctx.CancellationToken.IsCancellationRequested)
					return ResultInfo.UserCancel;

				// A copy of the event, which the handlers may change (operation, modified fields)
				// before it is raised.
				var args = e;

				switch (args.Operation)
				{
					case TaskDefinitionOperationType.Add:
						retVal = AddTaskDefinitionFromCloud(ctx, dbc, args);
						break;
					case TaskDefinitionOperationType.Modify:
						retVal = ModifyTaskDefinitionFromCloud(ctx, dbc, args);
						break;
					case TaskDefinitionOperationType.Delete:
						retVal = DeleteTaskDefinitionFromCloud(ctx, dbc, args);
						break;
				}

				if (!retVal.Result.IsOkOrNoChanges)
				{
					Log.Write($"{nameof(ApplyTaskDefinitionEventsFromCloud)} {args.Operation} result: {retVal.Result}");
					break;
				}

				// Only events that changed local data are raised, and only after the commit.
				if (retVal.Result.IsOk)
					postList.Add(retVal.TaskDefinitionEvent);
			}

			if (retVal.Result.IsOkOrNoChanges)
			{
				var regionId = Constants.CurrentRegion.ToString();
				//find timestamps
				var stampRegion = dbc.Table<TimeStampRegion>().First(row => row.Region == regionId);

				//update timestamps
				stampRegion.TaskDefinitionsDateTime = syncTime;
				dbc.Update(stampRegion);

				retVal.Result = ResultInfo.Ok;
			}

			return retVal.Result;
		});
		if (res.IsOkOrNoChanges && postList.Count > 0)
			foreach (var taskDefinitionEvent in postList)
				OnTaskDefinitionEventInternal(taskDefinitionEvent.Cleared());

		if (!res.IsOkOrNoChanges)
			return res;
		return ResultInfo.Ok;
	}

	/// <summary>
	/// True while a loop is active or a retry has been requested.
	/// </summary>
	public bool IsSyncInProgress
	{
		get => _syncRequested || _retryRequester.IsRequested;
	}
	/// <summary>
	/// True only during the back-off delay after a failed pass.
	/// </summary>
	public bool IsSyncWaitingRetry { get; private set; }

	/// <summary>
	/// A pending local Delete wins over a remote Add. A definition that already exists locally is
	/// handled as a Modify, so the raised event says Modify.
	/// </summary>
	private static TaskDefinitionEventChangedResult AddTaskDefinitionFromCloud(AppOp.Context ctx, SQLiteConnection dbc,
		TaskDefinitionEventArgs args)
	{
		var deleteRecord = dbc.Table<TaskDefinitionEvent>().Where(x => x.Uuid == args.Task.Uuid)
			.FirstOrDefault(x => x.OperationType == TaskDefinitionOperationType.Delete);
		if (deleteRecord != null)
			return TaskDefinitionEventChangedResult.NoChanges(args);

		var localRecord = dbc.Table<Scheduler.Library.Database.Tables1.TaskDefinition>()
			.FirstOrDefault(row => row.Uuid == args.Task.Uuid);
		if (localRecord != null)
		{
			args.Operation = TaskDefinitionOperationType.Modify;
			return ModifyTaskDefinitionFromCloud(ctx, dbc, args);
		}

		// New definitions are inserted without an event row, since they came from the cloud.
		Insert(dbc, in args.Task);
		return TaskDefinitionEventChangedResult.Ok(args);
	}

	/// <summary>
	/// Local state wins over remote state: a pending local Delete discards the change, and an
	/// unknown uuid is ignored.
	/// </summary>
	private static TaskDefinitionEventChangedResult ModifyTaskDefinitionFromCloud(AppOp.Context ctx, SQLiteConnection dbc,
		TaskDefinitionEventArgs args)
	{
		var deleteRecord = dbc.Table<TaskDefinitionEvent>().Where(x => x.Uuid == args.Task.Uuid)
			.FirstOrDefault(x => x.OperationType == TaskDefinitionOperationType.Delete);
		if (deleteRecord != null)
			return TaskDefinitionEventChangedResult.NoChanges(args);

		var localTaskRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskDefinition>()
			.FirstOrDefault(row => row.Uuid == args.Task.Uuid);
		if (localTaskRow == null)
			return TaskDefinitionEventChangedResult.NoChanges(args);
		var fields = args.ModifiedFields;
		// Fields with pending local Modify events are removed from the remote change, so unsent
		// local edits are kept. Example: remote Name|Schedule with a pending local Name applies
		// only Schedule.
		var modifyTaskEvents = dbc.Table<TaskDefinitionEvent>()
			.Where(x => x.Uuid == args.Task.Uuid && x.OperationType == TaskDefinitionOperationType.Modify).ToList();
		if (modifyTaskEvents.Any())
		{
			foreach (var eventRow in modifyTaskEvents)
			{
				var taskEventArgs = default(TaskDefinitionEventArgs);
				eventRow.Get(ref taskEventArgs);
				fields &= ~taskEventArgs.ModifiedFields;
			}
		}

		if (fields != TaskDefinitionFields.None)
		{
			var id = localTaskRow.Id;
			fields = UpdateFromCloud(dbc, id, in args.Task, fields);
		}

		// The raised event carries only the fields actually changed; an empty set means NoChanges.
		args.ModifiedFields = fields;
		return TaskDefinitionEventChangedResult.Create(fields == TaskDefinitionFields.None
			? ResultInfo.NoChanges
			: ResultInfo.Ok, args);
	}

	/// <summary>
	/// Deletes the local copy, if any, and shows a notice. Every pending local event for the uuid
	/// is then dropped, so unsent local edits to a definition deleted remotely are discarded.
	/// </summary>
	private TaskDefinitionEventChangedResult DeleteTaskDefinitionFromCloud(AppOp.Context ctx, SQLiteConnection dbc,
		TaskDefinitionEventArgs args)
	{
		var localRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskDefinition>()
			.FirstOrDefault(row => row.Uuid == args.Task.Uuid);
		TaskDefinitionEventChangedResult res;
		if (localRow == null)
			res = TaskDefinitionEventChangedResult.NoChanges(args);
		else
		{
			var task = GetTaskDefinition(dbc, localRow.Id);
			DeleteTaskDefinition(dbc, localRow.Id);
			ShowTaskDeleteNotification(task);
			res = TaskDefinitionEventChangedResult.Ok(args);
		}

		var taskEventsRows = dbc.Table<TaskDefinitionEvent>().Where(x => x.Uuid == args.Task.Uuid);
		foreach (var taskEventsRow in taskEventsRows) DeleteTaskDefinitionEvent(dbc, taskEventsRow.Id);

		return res;
	}

	/// <summary>
	/// Runs in the background. It first asks the scheduler GUI over RPC to show the notice; when
	/// the call fails or the GUI declines, it shows a Windows ToastText01 toast with the same text.
	/// </summary>
	private void ShowTaskDeleteNotification(TaskDefinition taskDefinition)
	{
		// Show Toast on UI
		var appMaster = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerService);
		var appMasterGui = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerGui);
		var toastNotificationService = RPC.GetClient<IToastNotificationService>();
		// The task takes the cloud-ready token, so it is cancelled without running when the cloud
		// is no longer ready.
		Task.Run(async () =>
		{
			var ctx = Guard?.NewContext("DeleteTaskDefinitionFromCloud") ?? new AppOp.Context("DeleteTaskDefinitionFromCloud");
			var message = string.Format(Resources.Scheduler_ToastNotification_TaskWasDeletedFromCloud,
				taskDefinition.DisplayName.Value);
			var notification = new ToastNotificationArgs() { Level = (int)MessageLevel.Warning, Message = message };
			var (res, notify) = await toastNotificationService.RequestNotifyAsync(appMaster, appMasterGui, ctx, notification);
			if (res != RPC.Result.Ok || !notify.val)
			{
				// Get a toast XML template
				var toast = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText01);
				// Fill in the text elements
				var stringElements = toast.GetElementsByTagName("text");
				stringElements[0].AppendChild(toast.CreateTextNode(message));
				// Create and show the toast
				var app = Resources.Scheduler_ProductName;
				var notifier = ToastNotificationManager.CreateToastNotifier(app);
				var raw = new ToastNotification(toast);
				notifier.Show(raw);
			}
		}, CancellationTokenCloudReady);
	}

	/// <summary>
	/// Collects the distinct cloud project ids named by pending definition events and looks each up
	/// through the per-pass cache. A database failure throws, and cancellation throws
	/// OperationCanceledException.
	/// </summary>
	private async Task<List<string>> GetUnavailableTaskEventProjectIds(AppOp.Context ctx)
	{
		var taskEventProjectIds = new HashSet<string>();
		var res = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
			.Do(context => DB.TryTransactionCommit(dbc =>
			{
				var taskEvents = GetTaskDefinitionEvents(dbc);
				var cloudProjectUuids = taskEvents
					.Where(x => x.Task.Project.IsCloud)
					.Where(x => !string.IsNullOrWhiteSpace(x.Task.Project.Value))
					.Select(x => x.Task.Project.Value).ToList();
				taskEventProjectIds.AddRange(cloudProjectUuids);
				return ResultInfo.Ok;
			})).OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly().ConfigureAwait(false);
		if (!res.IsOk)
			throw new Exception(res.info);

		var unavailableProjectIds = new List<string>();
		foreach (var projectId in taskEventProjectIds)
		{
			ctx.CancellationToken.ThrowIfCancellationRequested();
			var cloudInfoResponse = await GetCachedProjectInfoResult(ctx, projectId);
			// A project that is not found, whose vault is not found or that is access-denied
			// counts as unavailable.
			if (cloudInfoResponse.Result.res
				is Result.ProjectNotFound
				or Result.VaultNotFound)
			{
				Log.Write($"Project {projectId} is not found");
				unavailableProjectIds.Add(projectId);
				continue;
			}

			if (cloudInfoResponse.Result.res == Result.AccessDenied)
			{
				Log.Write($"Project {projectId} is not accessible");
				unavailableProjectIds.Add(projectId);
				continue;
			}

			// Any other lookup error leaves the project treated as available, so its events stay
			// as they are.
			if (!cloudInfoResponse.Result.IsOk)
			{
				Log.Write($"Cant get project info for {projectId}");
				continue;
			}

			var projectInfo = cloudInfoResponse.ProjectInfo;
			// A project that answers but is not updatable also counts as unavailable.
			if (!CacheMasterWorkerHelper.IsUpdatableProject(projectInfo))
			{
				unavailableProjectIds.Add(projectId);
			}
		}

		return unavailableProjectIds;
	}

	private TaskDefinitionChangedResult MergeUnavailableTaskDefinition(
			SQLiteConnection dbc,
			TaskDefinition taskDefinition)
	{
		// Events for this definition in creation order, so the first Add and the last event can be
		// compared.
		var taskDefinitionEvents = dbc
			.Table<TaskDefinitionEvent>()
			.OrderBy(x => x.Id)
			.Where(x => x.Uuid == taskDefinition.Uuid);
		var addEvent = taskDefinitionEvents.FirstOrDefault(x => x.OperationType == TaskDefinitionOperationType.Add);
		if (addEvent == null)
			return TaskDefinitionChangedResult.NoChanges(taskDefinition);
		// Without a pending Add, or when the last event is an Add or a Delete, nothing is
		// rewritten.
		var lastEvent = taskDefinitionEvents.Last();

		switch (lastEvent.OperationType)
		{
			case TaskDefinitionOperationType.Add:
				return TaskDefinitionChangedResult.NoChanges(taskDefinition);

			case TaskDefinitionOperationType.Modify:
				var from = GetTaskDefinitionEvent(dbc, addEvent.Id);
				var to = GetTaskDefinitionEvent(dbc, lastEvent.Id);
				// The definition is rewritten only when the last Modify changed its project
				// compared with the pending Add.
				if (from.Task.Project.IsSameAs(in to.Task.Project))
					return TaskDefinitionChangedResult.NoChanges(taskDefinition);

				// Removes task events to process this task latets
				foreach (var taskEventRow in taskDefinitionEvents)
					DeleteTaskDefinitionEvent(dbc, taskEventRow.Id);

				// The history is collapsed into one Add built from the stored definition and
				// recorded as active. The task is then uploaded as new with its current data.
				var definitionEventArgs = new TaskEvent() { Task = taskDefinition, Operation = TaskDefinitionOperationType.Add };
				var eventId = Insert(dbc, in definitionEventArgs);
				_taskEventSessionSet.ActiveTaskDefinitionEventIds.Add(eventId);
				return TaskDefinitionChangedResult.Ok(taskDefinition);

			case TaskDefinitionOperationType.Delete:
				return TaskDefinitionChangedResult.NoChanges(taskDefinition);

			default:
				throw new ArgumentOutOfRangeException($"Unknown operation type: {lastEvent.OperationType}");
		}
	}

	/// <summary>
	/// Definitions are merged before runs; a definition failure stops the pass before runs are
	/// touched.
	/// </summary>
	private async Task<ResultInfo> MergeWorker(AppOp.Context ctx)
	{
		var rezTd = await MergeTaskDefinitions(ctx);
		if (!rezTd.IsOkOrNoChanges)
			return rezTd;

		var rezTr = await MergeTaskRuns(ctx);
		return rezTr.IsOkOrNoChanges ? ResultInfo.Ok : rezTr;
	}

	private async Task<ResultInfo> MergeTaskDefinitions(AppOp.Context ctx)
	{
		var unavailableProjectIds = default(List<string>);
		try
		{
			unavailableProjectIds = await GetUnavailableTaskEventProjectIds(ctx);
		}
		catch (OperationCanceledException)
		{
			return ResultInfo.UserCancel;
		}
		catch (Exception e)
		{
			return ResultInfo.FromException(e);
		}

		var taskDefinitionsChanged = new List<TaskDefinition>();
		var res = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx).Do(
			context =>
			{
				return DB.TryTransactionCommit(dbc =>
				{
					var taskEvents = GetTaskDefinitionEvents(dbc);
					// Candidates are pending events in unavailable cloud projects, plus events
					// with no project value. Unavailable ids are never blank, so the two sets
					// cannot share a uuid.
					var tasksChangedIds = taskEvents
						.Where(x => x.Task.Project.IsCloud)
						.Where(x => unavailableProjectIds.Contains(x.Task.Project.Value))
						.Select(x => x.Task.Uuid)
						.ToHashSet();
					var missingUuids = taskEvents
						.Where(x => string.IsNullOrWhiteSpace(x.Task.Project.Value))
						.Select(x => x.Task.Uuid)
						.ToHashSet();
					var ids = tasksChangedIds.Concat(missingUuids);
					foreach (var taskUuid in ids)
					{
						if (context.CancellationToken.IsCancellationRequested)
							return ResultInfo.UserCancel;

						var taskDefinition = GetTaskDefinition(dbc, taskUuid);
						if (taskDefinition != null)
						{
							var changeRes = MergeUnavailableTaskDefinition(dbc, taskDefinition.Value);
							if (!changeRes.Result.IsOkOrNoChanges)
							{
								Log.Write($"{taskUuid} merge result: {changeRes.Result}");
							}

							if (changeRes.Result.IsOk)
							{
								taskDefinitionsChanged.Add(changeRes.TaskDefinition);
							}
						}
					}

					return ResultInfo.Ok;
				});
			}).OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly().ConfigureAwait(false);
		// Changed definitions are raised as Modify only after the commit.
		if (res.IsOkOrNoChanges)
			foreach (var taskDefinition in taskDefinitionsChanged)
				OnTaskDefinitionEventInternal(new TaskDefinitionEventArgs()
				{ Task = taskDefinition, Operation = TaskDefinitionOperationType.Modify });
		return res;
	}

	private async Task<ResultInfo> MergeTaskRuns(AppOp.Context ctx)
	{
		var taskRunsChanged = new List<TaskRun>();
		var res = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx).Do(
			context =>
			{
				return DB.TryTransactionCommit(dbc =>
				{
					// The inherited GetUnreachableTaskRuns supplies runs in the current region
					// that have the device-unreachable state; each is merged in the same
					// transaction.
					var unreachableTaskRuns = GetUnreachableTaskRuns(dbc, Constants.CurrentRegion);
					foreach (var taskRun in unreachableTaskRuns)
					{
						if (context.CancellationToken.IsCancellationRequested)
							return ResultInfo.UserCancel;

						var changeRes = MergeUnreachableTaskRun(dbc, taskRun);
						if (!changeRes.Result.IsOkOrNoChanges)
						{
							Log.Write($"{taskRun.Uuid} merge result: {changeRes.Result}");
						}

						if (changeRes.Result.IsOk)
						{
							taskRunsChanged.Add(changeRes.TaskRun);
						}
					}

					return ResultInfo.Ok;
				});
			}).OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly().ConfigureAwait(false);

		if (res.IsOkOrNoChanges)
			foreach (var taskRun in taskRunsChanged)
				OnTaskRunEventInternal(new TaskRunEventArgs() { TaskRun = taskRun, Operation = TaskRunOperationType.ModifyState });
		return res;
	}

	/// <summary>
	/// A run the cloud marked device-unreachable is either matched to a local trigger-started run
	/// of the same definition and time, or marked Failure. Either way its state is queued for
	/// upload.
	/// </summary>
	private TaskRunChangedResult MergeUnreachableTaskRun(SQLiteConnection dbc, TaskRun unreachableTaskRun)
	{
		var localRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.FirstOrDefault(rec => rec.Uuid == unreachableTaskRun.Uuid);
		// Candidates are local runs started by a trigger and not themselves unreachable, nearest
		// in scheduled time first.
		var duplicatedTaskRuns = FindDuplicatedTaskRuns(dbc, unreachableTaskRun)
			.Where(run => run.Header.TriggerKind == TaskRunTriggerKind.Trigger)
			.Where(run => run.State.State != TaskRunStateEnum.DeviceUnreachable)
			.ToList();

		foreach (var duplicatedTaskRun in duplicatedTaskRuns)
		{
			var addEventRow = dbc.Table<TaskRunEvent>()
				.FirstOrDefault(rec => rec.Uuid == duplicatedTaskRun.Uuid && rec.OperationType == TaskRunOperationType.Add);
			// A candidate counts only if its Add is still pending and TaskRunSyncMapper can map it
			// to the unreachable run; otherwise the next candidate is tried.
			if (addEventRow == null)
				continue;
			if (!TaskRunSyncMapper.TryAddLocalToCloudTaskRunMap(dbc, duplicatedTaskRun, unreachableTaskRun))
				continue;

			// The pending Add is dropped, so the candidate is not uploaded as a new run. Only its
			// state is reported, under the mapping.
			DeleteTaskRunEvent(dbc, addEventRow.Id);
			ReportTaskRunStateOnCloud(dbc, duplicatedTaskRun.Uuid);
			if (localRow == null)
				return TaskRunChangedResult.NoChanges(unreachableTaskRun);

			// The local copy of the unreachable run is removed; its messages move to the matched
			// run and its events are dropped.
			DeleteTaskRun(dbc, localRow.Id);
			var messageRows = dbc.Table<Scheduler.Library.Database.Tables1.TaskRunMessage>()
				.Where(rec => rec.TaskRunUuid == unreachableTaskRun.Uuid).ToList();
			foreach (var messageRow in messageRows)
			{
				messageRow.TaskRunUuid = duplicatedTaskRun.Uuid;
				dbc.Update(messageRow);
			}

			var eventRows = dbc.Table<TaskRunEvent>()
				.Where(rec => rec.Uuid == unreachableTaskRun.Uuid).ToList();
			foreach (var eventRow in eventRows)
				DeleteTaskRunEvent(dbc, eventRow.Id);

			return TaskRunChangedResult.Ok(unreachableTaskRun);
		}

		// With no match, the run is recorded as Failure, whether it is already stored or not.
		unreachableTaskRun.State.State = TaskRunStateEnum.Failure;
		if (localRow != null)
		{
			Update(dbc, localRow.Id, in unreachableTaskRun);
			ReportTaskRunStateOnCloud(dbc, unreachableTaskRun.Uuid);
		}
		else
		{
			Insert(dbc, in unreachableTaskRun);
			ReportTaskRunStateOnCloud(dbc, unreachableTaskRun.Uuid);
		}

		return TaskRunChangedResult.Ok(unreachableTaskRun);
	}

	private List<TaskRun> FindDuplicatedTaskRuns(SQLiteConnection dbc, TaskRun taskRun)
	{
		var taskId = taskRun.Header.Definition.Uuid;
		var scheduledTime = taskRun.Header.ScheduledTime;
		// The window is one second either side of the scheduled time. Example: for 12:00:00.4, a
		// run at 11:59:59.9 (0.5 s) sorts before one at 12:00:01.2 (0.8 s).
		var since = scheduledTime.AddSeconds(-1);
		var until = scheduledTime.AddSeconds(1);
		return GetScheduledTaskRuns(dbc, since, until, Constants.CurrentRegion)
			.Where(run => run.Header.Definition.Uuid == taskId)
			.OrderBy(run => Math.Abs((run.Header.ScheduledTime - scheduledTime).TotalSeconds))
			.ToList();
	}

	/// <summary>
	/// Queues the run's stored state as a ModifyState event, unless such an event is already
	/// pending in any session.
	/// </summary>
	private void ReportTaskRunStateOnCloud(SQLiteConnection dbc, string taskRunUuid)
	{
		var pendingEventRow = dbc.Table<TaskRunEvent>()
			.FirstOrDefault(rec => rec.Uuid == taskRunUuid && rec.OperationType == TaskRunOperationType.ModifyState);
		if (pendingEventRow != null)
			return;

		var taskRun = GetTaskRun(dbc, taskRunUuid).Value;
		var args = new TaskRunEventArgs() { TaskRun = taskRun, Operation = TaskRunOperationType.ModifyState };
		var id = Insert(dbc, in args);
		_taskEventSessionSet.ActiveTaskRunEventIds.Add(id);
	}

	//===============================================================
	//  ApplyEventTaskRun
	//===============================================================

	private ResultInfo ApplyTaskRunEventsFromCloud(AppOp.Context ctx, List<TaskRunEventArgs> taskRunEvents, DateTime? syncTime)
	{
		var postList = new List<TaskRunEventArgs>();
		var res = DB.TryTransactionCommit(dbc =>
		{
			var retVal = TaskRunEventChangedResult.Default;
			foreach (var args in taskRunEvents)
			{
				if (ctx.CancellationToken.IsCancellationRequested)
					return ResultInfo.UserCancel;

				switch (args.Operation)
				{
					case TaskRunOperationType.Add:
						retVal = AddTaskRunFromCloud(ctx, dbc, args);
						break;
					case TaskRunOperationType.ModifyState:
						retVal = ModifyTaskRunFromCloud(ctx, dbc, args);
						break;
					case TaskRunOperationType.SetMessage:
						retVal = SetTaskRunMessageFromCloud(ctx, dbc, args);
						break;
				}

				if (!retVal.Result.IsOkOrNoChanges)
				{
					Log.Write($"{nameof(ApplyTaskRunEventsFromCloud)} {args.Operation} result: {retVal.Result}");
					break;
				}

				if (retVal.Result.IsOk)
					postList.Add(retVal.TaskRunEvent);
			}

			if (retVal.Result.IsOkOrNoChanges)
			{
				var regionId = Constants.CurrentRegion.ToString();
				//find timestamps
				var stampRegion = dbc.Table<TimeStampRegion>().First(row => row.Region == regionId);

				//update timestamps
				stampRegion.TaskRunsDateTime = syncTime;
				dbc.Update(stampRegion);

				retVal.Result = ResultInfo.Ok;
			}

			return retVal.Result;
		});
		if (res.IsOkOrNoChanges && postList.Count > 0)
			foreach (var taskRunEvent in postList)
				OnTaskRunEventInternal(taskRunEvent.Cleared());

		if (!res.IsOkOrNoChanges)
			return res;
		return ResultInfo.Ok;
	}

	private bool IsEnableChangeState(in TaskRun exist, in TaskRun cloud)
	{
		// A remote state whose enum value is lower than the local one is ignored; equal values
		// pass. Correct behavior therefore depends on the declaration order of TaskRunStateEnum.
		return cloud.State.State >= exist.State.State;
	}

	private TaskRunEventChangedResult AddTaskRunFromCloud(AppOp.Context ctx, SQLiteConnection dbc, TaskRunEventArgs cloudArgs)
	{
		// A remote device-unreachable Add goes straight to the unreachable merge.
		if (cloudArgs.HasDeviceUnreachableState)
			return TaskRunEventChangedResult.Create(MergeUnreachableTaskRun(dbc, cloudArgs.TaskRun).Result, cloudArgs);

		// Remote uuids are first turned into their mapped local ones, so runs already matched are
		// updated instead of duplicated.
		cloudArgs = TaskRunSyncMapper.GetCloudToLocalEventMapped(dbc, cloudArgs);
		var changed = false;
		var cloudFixed = false;
		var localRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.FirstOrDefault(rec => rec.Uuid == cloudArgs.TaskRun.Uuid);
		if (localRow != null)
		{
			var localTaskRun = default(TaskRun);
			dbc.Find<TaskRunHeader>(localRow.Id).Get(ref localTaskRun);
			// A remote header without an initiator email keeps the local one before the headers
			// are compared.
			cloudArgs.TaskRun.Header.InitiatorEmail ??= localTaskRun.Header.InitiatorEmail;
			if (!localTaskRun.IsCloudHeadEquals(in cloudArgs.TaskRun))
			{
				cloudFixed = true;
				dbc.Update(new TaskRunHeader(localRow.Id, in cloudArgs.TaskRun));
			}

			// The state row is read into the same struct, replacing its state fields for the state
			// comparison.
			dbc.Find<TaskRunState>(localRow.Id).Get(ref localTaskRun);
			if (!localTaskRun.IsCloudStateEquals(in cloudArgs.TaskRun) && IsEnableChangeState(in localTaskRun, in cloudArgs.TaskRun))
			{
				cloudFixed = true;
				Update(dbc, localRow.Id, in cloudArgs.TaskRun);
			}

			changed = cloudFixed;
		}
		else
		{
			Insert(dbc, in cloudArgs.TaskRun);
			changed = true;
		}

		// CloudFixed marks that existing local data was corrected from the cloud. An insert leaves
		// it false even though the result is Ok.
		cloudArgs.CloudFixed = cloudFixed;
		return TaskRunEventChangedResult.Create(changed ? ResultInfo.Ok : ResultInfo.NoChanges, cloudArgs);
	}

	private TaskRunEventChangedResult ModifyTaskRunFromCloud(AppOp.Context ctx, SQLiteConnection dbc, TaskRunEventArgs cloudArgs)
	{
		cloudArgs = TaskRunSyncMapper.GetCloudToLocalEventMapped(dbc, cloudArgs);
		var localRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskRun>()
			.FirstOrDefault(rec => rec.Uuid == cloudArgs.TaskRun.Uuid);
		// An unknown run gives an error, which stops the whole batch and keeps the run timestamp,
		// so the batch is fetched again next pass.
		if (localRow == null)
			return TaskRunEventChangedResult.Create(new ResultInfo(Result.InvalidQueryParameter,
				$"eventTaskRun.Task.Uuid {cloudArgs.TaskRun.Uuid} not found"), cloudArgs);

		if (cloudArgs.HasDeviceUnreachableState)
		{
			var localTaskRun = GetTaskRun(dbc, localRow.Id);
			// If the local run is not unreachable, the local state is treated as correct and
			// queued for upload again instead of being overwritten.
			if (localTaskRun.State.State != TaskRunStateEnum.DeviceUnreachable)
			{
				ReportTaskRunStateOnCloud(dbc, localRow.Uuid);
				return TaskRunEventChangedResult.NoChanges(cloudArgs);
			}

			return TaskRunEventChangedResult.Create(MergeUnreachableTaskRun(dbc, cloudArgs.TaskRun).Result, cloudArgs);
		}

		// A pending local state change wins over the remote one.
		var pendingEventRow = dbc.Table<TaskRunEvent>()
			.FirstOrDefault(rec => rec.Uuid == cloudArgs.TaskRun.Uuid && rec.OperationType == TaskRunOperationType.ModifyState);
		if (pendingEventRow != null)
			return TaskRunEventChangedResult.NoChanges(cloudArgs);

		var changed = false;
		var localState = default(TaskRun);
		dbc.Find<TaskRunState>(localRow.Id).Get(ref localState);
		if (!localState.IsCloudStateEquals(in cloudArgs.TaskRun) && IsEnableChangeState(in localState, in cloudArgs.TaskRun))
		{
			changed = true;
			Update(dbc, localRow.Id, in cloudArgs.TaskRun);
		}

		cloudArgs.CloudFixed = changed;
		return TaskRunEventChangedResult.Create(changed ? ResultInfo.Ok : ResultInfo.NoChanges, cloudArgs);
	}

	/// <summary>
	/// Inserts or updates by message uuid; an existing message is rewritten only when it differs
	/// from the remote one.
	/// </summary>
	private TaskRunEventChangedResult SetTaskRunMessageFromCloud(AppOp.Context ctx, SQLiteConnection dbc, TaskRunEventArgs cloudArgs)
	{
		cloudArgs = TaskRunSyncMapper.GetCloudToLocalEventMapped(dbc, cloudArgs);
		var changed = false;
		var cloudFixed = false;
		var localRow = dbc.Table<Scheduler.Library.Database.Tables1.TaskRunMessage>()
			.FirstOrDefault(row => row.Uuid == cloudArgs.Message.Uuid);
		if (localRow != null)
		{
			var localMessage = default(TaskRunMessage);
			localRow.Get(ref localMessage);
			if (!localMessage.IsCloudEquals(in cloudArgs.Message))
			{
				cloudFixed = true;
				dbc.Update(new Scheduler.Library.Database.Tables1.TaskRunMessage(localRow.Id, in cloudArgs.Message));
			}

			changed = cloudFixed;
		}
		else
		{
			Insert(dbc, in cloudArgs.Message);
			changed = true;
		}

		cloudArgs.CloudFixed = cloudFixed;
		return TaskRunEventChangedResult.Create(changed ? ResultInfo.Ok : ResultInfo.NoChanges, cloudArgs);
	}

	/// <summary>
	/// Fire-and-forget start of a pass. Many calls in a row collapse into at most one extra pass
	/// inside CloudSync, and exceptions are only logged.
	/// </summary>
	public void TryStartCloudSync()
	{
		// Run synchronization in background as it is a long running process!
		Task.Run(async () =>
		{
			try
			{
				Log.Write("Cloud sync requested");
				await CloudSync().ConfigureAwait(false);
				if (!CloudIsReady)
				{
					Log.Write("Cloud sync finished, but cloud is not ready");
				}
			}
			catch (Exception e)
			{
				Log.Write("CloudSync error: " + e.Message);
			}
		});
	}

	public async Task CloudSync()
	{
		if (!CloudIsReady)
			return;

		// Claiming the sync must be atomic with checking it. If a loop is already active, only a
		// retry is requested, which makes that loop run once more.
		using (var access = await CloudSyncLock(NewCloudContext("CloudSyncStarting")).ConfigureAwait(false))
		{
			if (!access.IsLocked)
				return;
			if (_syncRequested)
			{
				_retryRequester.Retry();
				return;
			}
			_syncRequested = true;
			_retryRequester.Reset();
		}

		try
		{
			// Example: two change notices arrive during a successful pass. Both set the same retry
			// flag, so exactly one more pass follows.
			while (_syncRequested && CloudIsReady)
			{
				Log.Write($"Web sync starting");
				var syncResult = await RunCloudSyncOnce(NewCloudContext("CloudSync")).ConfigureAwait(false);
				Log.Write($"Web sync finished, result: {syncResult}");

				using (var finishAccess = await CloudSyncLock(NewCloudContext("CloudSyncFinished")).ConfigureAwait(false))
				{
					if (!finishAccess.IsLocked)
						return;
					// After success the loop continues only if a retry came in meanwhile. After
					// failure _syncRequested stays true, so the loop tries again after the
					// back-off.
					if (syncResult.IsOk)
					{
						_syncRequested = _retryRequester.IsRequested;
					}
					_retryRequester.Reset();
				}

				// A retry requested after the reset skips the back-off.
				if (!syncResult.IsOk && !_retryRequester.IsRequested)
				{
					try
					{
						Log.Write($"Web sync waiting {_config.CloudSyncOnNetworkErrorsTimeout}");
						IsSyncWaitingRetry = true;
						// The delay ends early when a retry is requested or the cloud stops being
						// ready.
						using(var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenCloudReady, _retryRequester.RetryToken))
							await Task.Delay(_config.CloudSyncOnNetworkErrorsTimeout, cts.Token).ConfigureAwait(false);
					}
					catch
					{
						// A retry cancelled the delay, so the next pass starts at once.
						if (_retryRequester.IsRequested)
						{
							Log.Write($"Web sync retry requested");
							continue;
						}

						// If the cloud stopped being ready, the flags are cleared under the lock,
						// unless the application guard is already shutting down.
						if (ResourceGuard.App.IsReady)
						{
							using var cancelAccess = await CloudSyncLock(ResourceGuard.App.NewContext("CloudSyncTimeoutCanceled")).ConfigureAwait(false);
							if (!cancelAccess.IsLocked)
								return;
							_syncRequested = false;
							_retryRequester.Reset();
						}

						return;
					}
					finally
					{
						IsSyncWaitingRetry = false;
					}
				}
			}
		}
		finally
		{
			// Clears the flag on every exit, so a later TryStartCloudSync can start a new loop.
			_syncRequested = false;
		}
	}

	/// <summary>
	/// Callers check IsLocked and give up when the lock was not obtained.
	/// </summary>
	private Task<SemaphoreSlimAccess> CloudSyncLock(AppOp.Context ctx) =>
		new SemaphoreSlimAccess(_cloudSyncAccessLocker).Lock(ctx);

	private async Task<ResultInfo> RunCloudSyncOnce(AppOp.Context ctx)
	{
		// A new project-info cache per pass, so lookups are shared within a pass but refreshed
		// between passes.
		CloudProjectInfoCache.Current = CloudProjectInfoCache.New();
		try
		{
			Log.Write($"Web sync downloader started");
			// Download, merge and upload run in that order. The first non-Ok stage ends the pass,
			// and an exception in a stage becomes a SqliteUnknownError result.
			var res = await DownloadWorker(ctx).ConfigureAwait(false);
			if (!res.IsOk)
				return res;
		}
		catch (Exception e)
		{
			Log.Write($"Web sync downloader error: {e.Message}");
			return new ResultInfo(Result.SqliteUnknownError, e.Message);
		}

		try
		{
			Log.Write($"Web sync merger started");
			var res = await MergeWorker(ctx).ConfigureAwait(false);
			if (!res.IsOk)
				return res;
		}
		catch (Exception e)
		{
			Log.Write($"Web sync merger error: {e.Message}");
			return new ResultInfo(Result.SqliteUnknownError, e.Message);
		}

		try
		{
			Log.Write($"Web sync uploader started");
			var res = await UploadWorker(ctx).ConfigureAwait(false);
			if (!res.IsOk)
				return res;
		}
		catch (Exception e)
		{
			Log.Write($"Web sync uploader error: {e.Message}");
			return new ResultInfo(Result.SqliteUnknownError, e.Message);
		}
		return ResultInfo.Ok;
	}

	// =============
	// Upload worker
	// =============

	private async Task<ResultInfo> UploadWorker(AppOp.Context ctx)
	{
		var uploadingTdeId = 0L; // Uploading TaskDefinition Events
		var uploadingTreId = 0L; // Uploading TaskRun Events
		var uploadingLocalTde = default(TaskDefinitionEventArgs);
		var uploadingLocalTre = default(TaskRunEventArgs);
		var uploadingMappedTre = default(TaskRunEventArgs);
		var currentDeviceId = Utils.GlobalConfig.DeviceId;
		var uploadStats = new UploadStatistics();

		var cloudUploadingResult = ResultInfo.Ok;

		while (true)
		{
			var res = await ExecBuilder<ResultInfo>.With(Guard, QueueDB, ctx)
				.Do(context => DB.TryTransactionCommit(dbc =>
				{
					// hasResults tells whether the previous turn sent something; both the Ok and
					// NoChanges results keep the loop going.
					var hasResults = uploadingTdeId != 0 || uploadingTreId != 0;
					if (hasResults)
					{
						uploadStats.AttemptCounter++;
					}

					if (context.CancellationToken.IsCancellationRequested)
						return ResultInfo.UserCancel;

					if (uploadingTdeId != 0)
					{
						// Ok deletes the event row and its session id. AccessDenied marks the uuid
						// as skipped, and any other result marks it as failed; those rows stay
						// pending.
						switch (cloudUploadingResult.res)
						{
							case Result.AccessDenied:
								uploadStats.SkippedTaskUuids.Add(uploadingLocalTde.Task.Uuid);
								break;
							case Result.Ok:
								_taskEventSessionSet.ActiveTaskDefinitionEventIds.Remove(uploadingTdeId);
								DeleteTaskDefinitionEvent(dbc, uploadingTdeId);
								uploadStats.UploadedTaskUuids.Add(uploadingLocalTde.Task.Uuid);
								break;
							default:
								uploadStats.FailedTaskUuids.Add(uploadingLocalTde.Task.Uuid);
								break;
						}
						// Clearing the uploading entry lets local modifications merge into this
						// uuid's pending events again.
						_taskEventSessionSet.UploadingTaskDefinitionEvents.Remove(uploadingLocalTde.Task.Uuid);
						uploadingTdeId = 0;
						uploadingLocalTde = default;
					}

					if (uploadingTreId != 0)
					{
						switch (cloudUploadingResult.res)
						{
							case Result.AccessDenied:
								uploadStats.SkippedTaskRunUuids.Add(uploadingLocalTre.TaskRunUuid);
								break;
							case Result.Ok:
								_taskEventSessionSet.ActiveTaskRunEventIds.Remove(uploadingTreId);
								DeleteTaskRunEvent(dbc, uploadingTreId);
								uploadStats.UploadedTaskRunUuids.Add(uploadingLocalTre.TaskRunUuid);
								break;
							default:
								uploadStats.FailedTaskRunUuids.Add(uploadingLocalTre.TaskRunUuid);
								break;
						}
						_taskEventSessionSet.UploadingTaskRunEvents.Remove(uploadingLocalTre.TaskRunUuid);
						uploadingTreId = 0;
						uploadingLocalTre = default;
					}

					cloudUploadingResult = ResultInfo.Ok;

					var definitionArgs = new List<object>();
					// The selection is limited to the current region and leaves out uuids listed
					// in uploadStats.UnProcessedTaskUuids. A uuid put there by a failed send is
					// not picked again in this call.
					var definitionWhere = UploadWhereSqliteTaskDefinitionEvent(definitionArgs);
					var definitionCount = dbc
						.ExecuteScalar<int>($"SELECT COUNT(*) FROM TaskDefinitionEvent {definitionWhere}", definitionArgs.ToArray());
					if (definitionCount != 0)
					{
						uploadingTdeId = dbc
							.ExecuteScalar<long>($"SELECT MIN(id) FROM TaskDefinitionEvent {definitionWhere}", definitionArgs.ToArray());
						uploadingLocalTde = GetTaskDefinitionEvent(dbc, uploadingTdeId);
						// Events created since the cloud became ready are sent with their
						// timestamps cleared; older ones keep theirs.
						if (_taskEventSessionSet.ActiveTaskDefinitionEventIds.Contains(uploadingTdeId))
							uploadingLocalTde = uploadingLocalTde.ClearedTimeStamps();

						// Additional check
						_taskEventSessionSet.UploadingTaskDefinitionEvents[uploadingLocalTde.Task.Uuid] =
									uploadingTdeId;
					}
					else
					{
						// Run events are considered only when no definition event qualifies.
						var runArgs = new List<object>();
						var runWhere = UploadWhereSqliteTaskRunEvent(runArgs);
						var runCount = dbc
							.ExecuteScalar<int>($"SELECT COUNT(*) FROM TaskRunEvent {runWhere}", runArgs.ToArray());
						if (runCount != 0)
						{
							uploadingTreId = dbc
								.ExecuteScalar<long>($"SELECT MIN(id) FROM TaskRunEvent {runWhere}", runArgs.ToArray());
							uploadingLocalTre = GetTaskRunEvent(dbc, uploadingTreId);
							if (_taskEventSessionSet.ActiveTaskRunEventIds.Contains(uploadingTreId))
								uploadingLocalTre = uploadingLocalTre.ClearedTimeStamps();

							// Synchronize timestamps with cloud
							uploadingMappedTre = TaskRunSyncMapper.GetLocalToCloudEventMapped(dbc, uploadingLocalTre);

							// Additional check
							_taskEventSessionSet.UploadingTaskRunEvents[uploadingLocalTre.TaskRunUuid] =
									uploadingTreId;
						}
					}

					return hasResults ? ResultInfo.Ok : ResultInfo.NoChanges;

					string UploadWhereSqliteTaskDefinitionEvent(List<object> sqlArgs)
					{
						var sb = new System.Text.StringBuilder();
						sb.Append(" WHERE ");
						sb.Append("Region = ?");
						sqlArgs.Add(Constants.CurrentRegion.ToString());
						sb.Append(" AND ");
						// Uuids are bound as parameters; only the placeholder list is built into
						// the SQL text.
						sb.Append($"Uuid NOT IN ({string.Join(',', uploadStats.UnProcessedTaskUuids.Select(_ => "?"))})");
						sqlArgs.AddRange(uploadStats.UnProcessedTaskUuids);
						return sb.ToString();
					}

					string UploadWhereSqliteTaskRunEvent(List<object> sqlArgs)
					{
						var sb = new System.Text.StringBuilder();
						sb.Append(" WHERE ");
						sb.Append("Region = ?");
						sqlArgs.Add(Constants.CurrentRegion.ToString());
						sb.Append(" AND ");
						sb.Append($"Uuid NOT IN ({string.Join(',', uploadStats.UnProcessedTaskRunUuids.Select(_ => "?"))})");
						sqlArgs.AddRange(uploadStats.UnProcessedTaskRunUuids);
						return sb.ToString();
					}
				})).OnException(RevisionControl.ProcessAsyncExceptionInfo).RunAsyncResultOnly().ConfigureAwait(false);
			if (!res.IsOkOrNoChanges)
				break;

			// The network step. An access check that fails is recorded as AccessDenied without
			// contacting the cloud.
			if (uploadingTdeId != 0)
			{
				if (!await ValidateCloudTaskDefinitionAccess(uploadingLocalTde))
					cloudUploadingResult = ResultInfo.AccessDenied;
				else
				{
					cloudUploadingResult = await _cloudClient
						.SendTaskDefinitionEventAsync(ctx, uploadingLocalTde)
						.ConfigureAwait(false);
					// Some not-found responses are rewritten before the outcome is recorded in the
					// next turn.
					cloudUploadingResult = skipUploadDefinitionError(uploadingLocalTde, cloudUploadingResult);
				}
			}
			else
			{
				// No definition or run event was selected, so the loop ends.
				if (uploadingTreId == 0)
					break;
				if (!await ValidateCloudTaskRunAccess(uploadingMappedTre))
					cloudUploadingResult = ResultInfo.AccessDenied;
				else
				{
					cloudUploadingResult = await _cloudClient
						.SendTaskRunEventAsync(ctx, uploadingMappedTre)
						.ConfigureAwait(false);
					cloudUploadingResult = skipUploadRunError(uploadingMappedTre, cloudUploadingResult);
				}
			}
		}

		// Any failed event makes the pass fail, so CloudSync waits and retries. Skipped events
		// leave the pass Ok, with statistics in the message.
		if (uploadStats.FailedCounter > 0)
		{
			Log.Write($"Uploading has failed events, Statistics: {uploadStats}");
			return new ResultInfo(Result.SqliteUnknownError, $"Uploading has failed events, Statistics: {uploadStats}");
		}

		if (uploadStats.SkippedCounter > 0)
		{
			Log.Write($"Uploading has skipped events, Statistics: {uploadStats}");
			return new ResultInfo(Result.Ok, $"Uploading has skipped events, Statistics: {uploadStats}");
		}

		return ResultInfo.Ok;

		// A definition owned by another device is skipped. One without a project uuid is allowed
		// without a lookup; otherwise the cached project info must grant access.
		async Task<bool> ValidateCloudTaskDefinitionAccess(TaskDefinitionEventArgs tdeArgs)
		{
			var ownerDeviceUuid = tdeArgs.Task.Header.OwnerDeviceUuid;
			if (StrHelper.HasValue(ownerDeviceUuid) && !string.Equals(currentDeviceId, ownerDeviceUuid))
				return false;
			var projectUuid = tdeArgs.Task.Project.Uuid;
			if (!StrHelper.HasValue(projectUuid))
				return true;
			var projectInfo = await GetCachedProjectInfoResult(ctx, projectUuid);
			return CacheMasterWorkerHelper.HasAccess(projectInfo);
		}

		// Messages are always sent. A run must be owned by exactly this device id; unlike the
		// definition check, an empty owner is not waived.
		async Task<bool> ValidateCloudTaskRunAccess(TaskRunEventArgs treArgs)
		{
			if (treArgs.Operation == TaskRunOperationType.SetMessage)
				return true;
			if (!string.Equals(currentDeviceId, treArgs.TaskRun.Header.Definition.Header.OwnerDeviceUuid))
				return false;
			var projectInfo = await GetCachedProjectInfoResult(ctx, treArgs.TaskRun.Header.Definition.Project.Uuid);
			return CacheMasterWorkerHelper.HasAccess(projectInfo);
		}
	}

	/// <summary>
	/// Only a ProjectNotFound response with exactly this info text is handled. A rejected Modify
	/// triggers re-adding the project's definitions, and a rejected Delete counts as done. Every
	/// other response is returned unchanged.
	/// </summary>
	private ResultInfo skipUploadDefinitionError(TaskDefinitionEventArgs tde, ResultInfo resInfo)
	{
		switch (tde.Operation)
		{
			case TaskDefinitionOperationType.Modify:
				if (resInfo.res == Result.ProjectNotFound && resInfo.info == "'Taskdefinition' entity not found")
				{
					Log.Write("On skipUploadRunError Modify");
					return tryAddTaskDefinitionEvent(tde);
				}
				break;
			case TaskDefinitionOperationType.Delete:
				if (resInfo.res == Result.ProjectNotFound && resInfo.info == "'Taskdefinition' entity not found")
				{
					Log.Write("On skipUploadRunError Delete");
					return ResultInfo.Ok;
				}
				break;
		}

		return resInfo;
	}

	private ResultInfo tryAddTaskDefinitionEvent(TaskDefinitionEventArgs tde)
	{
		// Runs in its own commit transaction, called from the network step between the database
		// steps of UploadWorker.
		return DB.TryTransactionCommit(dbc =>
		{
			var taskDefinitions = GetTaskDefinitions(dbc, Constants.CurrentRegion);
			foreach (var taskDefinition in taskDefinitions)
			{
				var project = taskDefinition.Project;
				// Every current-region definition in the same project as the rejected event is
				// re-added, not only that uuid. Example: three definitions in the project queue
				// three Add events.
				if (!project.IsSameAs(in tde.Task.Project))
					continue;

				var updatingTask = taskDefinition;
				var taskRow = dbc.Find<Scheduler.Library.Database.Tables1.TaskDefinition>(t => t.Uuid == updatingTask.Uuid);
				taskRow.Region = Constants.CurrentRegion?.ToString();
				dbc.Update(taskRow);
				updatingTask.Region = Constants.CurrentRegion?.ToString();
				var args = new TaskEvent() { Task = updatingTask, Operation = TaskDefinitionOperationType.Add };
				var id = Insert(dbc, in args);
				_taskEventSessionSet.ActiveTaskDefinitionEventIds.Add(id);
			}

			return ResultInfo.Ok;
		});
	}

	private static ResultInfo skipUploadRunError(TaskRunEventArgs tde, ResultInfo resInfo)
	{
		// State and message events for a project not found count as delivered, so their rows are
		// deleted; a rejected Add keeps its error.
		if (tde.Operation is TaskRunOperationType.ModifyState or TaskRunOperationType.SetMessage
			&& resInfo.res == Result.ProjectNotFound)
		{
			Log.Write($"On {nameof(skipUploadRunError)} {tde.Operation}");
			return ResultInfo.Ok;
		}

		return resInfo;
	}

	//===============================================================
	//  IHostedService
	//===============================================================

	public Task StartAsync(CancellationToken cancellationToken)
	{
		// The RPC implementation and the cloud listener are registered before Start, so
		// notifications can reach the worker once it is ready.
		_rpcImplementation.Initialize(this);
		_cloudObserver.RegisterListener(this);

		SubscribeEvents();
		return Start();
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		await Stop();
		// After the cache stops, the application-wide guard is closed too.
		await ResourceGuard.App.Close();
	}

	private void SubscribeEvents()
	{
		RevisionControl.OnCurrentUserLogin += OnCurrentUserLogin;
		RevisionControl.OnCurrentUserLogout += OnCurrentUserLogout;
	}

	private void OnCurrentUserLogin()
	{
		// Login and logout only start or stop the cache in the background; the handlers return at
		// once.
		_ = Task.Run(Start);
	}

	private void OnCurrentUserLogout(bool a)
	{
		_ = Task.Run(Stop);
	}

	//===============================================================

	internal void OnTaskStart()
	{
		// Each call replaces the completion source; only the latest one is waited for by Stop and
		// completed by OnTaskEnd.
		_executingTaskTcs = new TaskCompletionSource();
	}

	internal bool TaskRunning => _executingTaskTcs != null;

	internal void OnTaskEnd()
	{
		// Completing the source lets a waiting Stop continue.
		_executingTaskTcs?.TrySetResult();
		_executingTaskTcs = null;
	}

	//===============================================================
	//  Start
	//===============================================================

	private async Task Start()
	{
		var ctx = ResourceGuard.App.NewContext("CacheMasterStart");
		// Runs under the ready lock. A call that does not get the lock, finds the cache ready or
		// finds no user logged in does nothing.
		using (var access = await AccessReadyLock(ctx).ConfigureAwait(false))
		{
			if (!access.IsLocked)
				return;
			if (IsReady)
				return;
			if (!UserInfo.IsLogin)
				return;

			// When the database cannot be opened the failure is only logged, and the cache stays
			// not ready.
			var res = DB.Open(false);
			if (!res.IsOk)
			{
				Log.Write($"Db Open result: {res}, TODO: kill app ???");
				return;
			}

			// A child of the application guard; it is published as Guard only after the checks
			// below.
			var resourceGuard = new ResourceGuard(ResourceGuard.App, "CacheMaster");

			ValidateTimestamps(DB);
			ValidateTaskRuns(ctx, resourceGuard);

			Guard = resourceGuard;
		}

		// Raised outside the lock. Through the constructor subscription this calls
		// OnNotifierReady(true), which may start the first cloud sync.
		OnReadyEventInternal(true);
	}

	//===============================================================
	//  Stop
	//===============================================================

	private async Task Stop()
	{
		var ctx = ResourceGuard.App.NewContext("CacheMasterStop");

		using (var access = await AccessReadyLock(ctx).ConfigureAwait(false))
		{
			// The executing task is awaited first, so the database is not closed under a running
			// task. While the lock is held, a concurrent Start waits as well.
			var executingTask = _executingTaskTcs?.Task;
			if (executingTask != null)
				await executingTask; // independently of the current location of the lock
			if (!access.IsLocked)
				return;

			if (!IsReady)
				return;

			// The guard is closed before the database, so queued database work ends first.
			if (Guard != null)
				await Guard.Close();
			DB.Close();
		}

		// Raised outside the lock; subscribers learn that the cache is no longer ready.
		OnReadyEventInternal(false);
	}
}
