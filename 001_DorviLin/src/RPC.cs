/*
 * Carries remote calls between connected apps over the router in two protocols: a string-named one
 * whose handlers are public methods on the owning app found by reflection, and a typed one whose
 * handlers live in static tables keyed by a 64-bit method hash. Each outgoing call takes a fresh
 * marker under a lock, stores a pending entry under that marker and posts the message; the
 * matching answer removes the entry and completes the callback, mostly on the thread pool. On the
 * serving side, running tasks and typed requests are kept under string keys built from method,
 * sender peer and marker, so that cancel, progress, pipe and enumeration messages can reach them.
 * OnDisconnected fails the pending calls aimed at a lost app with Disconnected and cancels the
 * work that app started. LockHost and Locker build a queued exclusive lock on top of long-running
 * tasks and their progress messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using ralveto;
using vim;
using amazon.lib;
using AppOp = vim.AppOp;

namespace DorviLin
{
	/// <summary>
	/// One instance serves one owning app and keeps that app's pending calls and running tasks in
	/// instance maps. The static tables hold typed handlers and client singletons that every
	/// instance in the process shares.
	/// </summary>
	public class RPC
	{
		/// <summary>
		/// Every message goes out through owner.Post. The string-named protocol looks its handlers
		/// up on owner's runtime type and invokes them on owner.
		/// </summary>
		protected AppCommon owner;
		/// <summary>
		/// Values travel as plain ints in the result field of the wire messages. The aliases carry
		/// the same numbers, so a status is equal to every name that shares its value: a 0 from the
		/// wire equals Ok, OK, Success and R_SUCCESS alike. Because values are shared, ToString of
		/// such a value may print any of the aliases.
		/// </summary>
		public enum Result
		{
			Ok            = 0,
			Disconnected  = -1,
			NotFound      = -2,
			Dublicate     = -3,
			Exception     = -4,
			OK            = Ok, // the names the scheduler's callers use
			SUCCEEDED     = Ok,
			ok            = Ok, // 015 AppViewerMaster
			ProtocolConflict = Dublicate, // a second export while one runs (the plug-ins answer res = -3)
			TimeoutError = -5, Timeout = TimeoutError, Failed = Exception, // the scheduler's (020) names: no answer in time, a failed call
			R_SUCCESS = Ok, // the service's (019) task runner: the toast request was answered
			Error = Ok, // the scheduler service's (019) cache RPC answers every call it handled with Error: the call went through, its outcome is in the ResultInfo it returns
			Success = Ok, SUCCESS_RESULT = Ok, Fail = Exception, NoConnection = Disconnected, FAILURE_RESULT_NO_VIEWER_INSTANCE = Disconnected, // the task editor's (034) names
			Reject = -6, FAILURE_RESULT_WRONG_PROJECT = -7, // 034: the service refused a cancel; the viewer holds another project
		}

		/// <summary>
		/// Contract shared by the callback and awaiter forms of a pending plain request. Target is
		/// what the disconnect scan compares against the lost app.
		/// </summary>
		private interface IRequest
		{
			AppCommon Target { get; }
			void OnResponse(Result status, byte[] data);
		}

		/// <summary>
		/// Adds what onTaskAnswer, onTaskProgress, the pipe handlers and the disconnect scan read
		/// from a pending task. method is resent with pipe data so the host can rebuild its task
		/// key.
		/// </summary>
		private interface ITaskRequest : IRequest
		{
			Action progress_listener { get; }
			ProgressAsyncInterface progress { get; }
			TaskPipeClient pipeClient { get; }
			string method { get; }
		}

		/// <summary>
		/// Next marker for plain requests, read and incremented under lock(this). Past int.MaxValue
		/// it wraps to negative values in C#'s default unchecked context.
		/// </summary>
		private int requestMarker;
		/// <summary>
		/// Pending plain requests on the calling side, keyed by marker. An entry leaves the map
		/// when its answer arrives or when its target disconnects.
		/// </summary>
		private readonly Dictionary<int, IRequest> requestMap = new Dictionary<int, IRequest>();
		/// <summary>
		/// Task markers come from their own counter, so a task and a plain request may carry the
		/// same number; the message code keeps them apart.
		/// </summary>
		private int taskRequestMarker;
		/// <summary>
		/// Pending tasks on the calling side, keyed by marker. An entry stays through progress and
		/// pipe traffic and leaves on the answer or a disconnect.
		/// </summary>
		private readonly Dictionary<int, ITaskRequest> taskRequestMap = new Dictionary<int, ITaskRequest>();
		/// <summary>
		/// Tasks running on the serving side, keyed by taskKey, which is method, sender peer id and
		/// marker joined with '&amp;'.
		/// </summary>
		private readonly Dictionary<string, TasK> taskMap = new Dictionary<string, TasK>();
		/// <summary>
		/// Marker counter for typed requests. It is guarded by the _requestTClientMap lock, not by
		/// lock(this).
		/// </summary>
		private int requestTMarker;
		private readonly Dictionary<int, RequestClientT> _requestTClientMap = new Dictionary<int, RequestClientT>();
		/// <summary>
		/// Typed requests being served here, keyed by requestServiceTKey. Entries stay until the
		/// service function returns or throws.
		/// </summary>
		private readonly Dictionary<string, RequestServiceT> _requestServiceTMap = new Dictionary<string, RequestServiceT>();

		/// <summary>
		/// Handler tables for the typed protocol. Registration takes lock(Assemblies) and rejects a
		/// second handler for the same hash.
		/// </summary>
		private static readonly Dictionary<ulong, RpcActionAsync> ActionServices = new Dictionary<ulong, RpcActionAsync>();
		private static readonly Dictionary<ulong, RpcActionBroadcastAsync> ActionBroadcastServices = new Dictionary<ulong, RpcActionBroadcastAsync>();
		private static readonly Dictionary<ulong, RpcRequest> RequestServices = new Dictionary<ulong, RpcRequest>();
		/// <summary>
		/// One instance per interface marked with the actor attribute. GetClient returns these
		/// instances.
		/// </summary>
		private static readonly Dictionary<Type, object> InstantiatedRpcClients = new Dictionary<Type, object>();
		/// <summary>
		/// Assemblies already scanned. Its lock also serialises every registration into the static
		/// tables.
		/// </summary>
		private static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();

		/// <summary>
		/// Scans the entry and executing assemblies once per process. GetEntryAssembly can return
		/// null in some hosts, and RegisterServices returns early in that case.
		/// </summary>
		static RPC()
		{
			RegisterServices(Assembly.GetEntryAssembly());
			RegisterServices(Assembly.GetExecutingAssembly());
		}

		public RPC(AppCommon owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Routes one decoded message by its code. Codes not listed are dropped without a log
		/// entry.
		/// </summary>
		public void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			switch(msgRPC.code)
			{
				case MsgRPC.Code.action:
					onAction(from, msg, msgRPC);
					break;
				case MsgRPC.Code.request:
					onRequest(from, msg, msgRPC);
					break;
				case MsgRPC.Code.answer:
					onAnswer(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_request:
					onTaskRequest(from, msg, msgRPC, false);
					break;
				case MsgRPC.Code.task_cancel:
					onTaskCancel(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_answer:
					onTaskAnswer(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_progress:
					onTaskProgress(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_request_pipe:
					onTaskRequest(from, msg, msgRPC, true);
					break;
				case MsgRPC.Code.task_data_pipe_from_host:
					onTaskPipeFromHost(from, msg, msgRPC, false);
					break;
				case MsgRPC.Code.task_control_pipe_from_host:
					onTaskPipeFromHost(from, msg, msgRPC, true);
					break;
				case MsgRPC.Code.task_data_pipe_to_host:
					onTaskPipeToHost(from, msg, msgRPC, false);
					break;
				case MsgRPC.Code.task_control_pipe_to_host:
					onTaskPipeToHost(from, msg, msgRPC, true);
					break;
			}
		}

		/// <summary>
		/// Fails or cancels everything tied to the lost app in this order: plain requests, tasks on
		/// both sides, then typed requests on both sides.
		/// </summary>
		public void OnDisconnected(AppCommon app)
		{
			onRequestDisconnected(app);
			onTaskDisconnected(app);
			onRequestTDisconnected(app);
		}

		/// <summary>
		/// Fire-and-forget call. It has no marker, no answer and no connection check, so the caller
		/// learns nothing about delivery or about whether a handler exists.
		/// </summary>
		public void action(string method, byte[] data, AppCommon to_app = null, bool include_server_mirror = false)
		{
			var msgRPC = new MsgRPC{ code = MsgRPC.Code.action, method = method, data = data};
			owner.Post(MsgRPC.SerializeToBytes(msgRPC), (byte)Router.Msg.Type.rpc_action, to_app, include_server_mirror);
		}

		public void actionBroadcast(string method, byte[] data)
		{
			var msgRPC = new MsgRPC{ code = MsgRPC.Code.action, method = method, data = data};
			owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), (byte)Router.Msg.Type.rpc_action);
		}

		/// <summary>
		/// The handler is a public method on owner's runtime type with the exact parameters
		/// (AppCommon, byte[]). An exception it throws is not caught here, so it leaves
		/// OnInputMsgRPC wrapped in a TargetInvocationException.
		/// </summary>
		private void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			var mi = owner.GetType().GetMethod(msgRPC.method, new Type[]{typeof(AppCommon), typeof(byte[])});
			if(mi != null)
			{
				mi.Invoke(owner, new object[]{from, msgRPC.data});
			}
			else
			{
				SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
			}
		}

		public void request(string method, byte[] data, Action<Result, byte[]> answer)
		{ request(owner, method, data, answer); }

		/// <summary>
		/// If any of the three links is down, answer runs synchronously on the caller's thread
		/// before this method returns. Otherwise answer runs later on a thread-pool thread, from
		/// onAnswer or from the disconnect scan.
		/// </summary>
		public void request(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer)
		{
			if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
			{
				answer(Result.Disconnected, null);
				return;
			}

			// Marker allocation and map insertion take the lock separately. Uniqueness comes from
			// the counter alone.
			int marker = 0;
			lock(this)
			{
				marker = requestMarker++;
			}
			var msgRPC = new MsgRPC { code = MsgRPC.Code.request, marker = marker, method = method, data = data };
			// PeerID is cast to byte, so only its low 8 bits address the target.
			var msg = new Router.Msg
			{
				type = (byte)Router.Msg.Type.rpc,
				buf = MsgRPC.SerializeToBytes(msgRPC),
				dest_peer_id = (byte)target.PeerID
			};

			RequestWithAnswer req = new RequestWithAnswer(target, answer);
			// The entry is stored before Post, so an answer that arrives at once still finds it.
			lock (this)
			{
				requestMap.Add(msgRPC.marker, req);
			}
			owner.Post(msg);
		}

		/// <summary>
		/// Callback form of a pending request. OnResponse just forwards the status and payload.
		/// </summary>
		private class RequestWithAnswer : IRequest
		{
			private readonly Action<Result, byte[]> _Answer;

			public AppCommon Target { get; private set; }

			internal RequestWithAnswer(AppCommon target, Action<Result, byte[]> answer)
			{
				Target = target;
				_Answer = answer;
			}

			public void OnResponse(Result status, byte[] data)
			{ _Answer(status, data); }
		}

		public RpcResponseAwaiter requestAsync(string method, byte[] dataToSend = null)
		{ return requestAsync(owner, method, dataToSend); }

		/// <summary>
		/// The disconnected case returns an awaiter that has already completed, so an await on it
		/// continues synchronously with status Disconnected.
		/// </summary>
		public RpcResponseAwaiter requestAsync(AppCommon target, string method, byte[] dataToSend)
		{
			if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
			{
				return new RpcResponseAwaiter(Result.Disconnected, null);
			}
			int marker;
			lock (this)
			{
				marker = requestMarker++;
			}
			var msgRPC = new MsgRPC { code = MsgRPC.Code.request, marker = marker, method = method, data = dataToSend };
			var msg = new Router.Msg
			{
				type = (byte)Router.Msg.Type.rpc,
				buf = MsgRPC.SerializeToBytes(msgRPC),
				dest_peer_id = (byte)target.PeerID
			};
			// The awaiter doubles as the pending entry. onAnswer completes it through OnResponse.
			var awaiter = new RpcResponseAwaiter(target);
			lock (this)
			{
				requestMap.Add(msgRPC.marker, awaiter);
			}
			owner.Post(msg);
			return awaiter;
		}

		/// <summary>
		/// Hand-made awaitable that is its own awaiter: GetAwaiter returns this, and the compiler
		/// then uses IsCompleted, OnCompleted and GetResult. It completes once, with a response
		/// that the answer or the disconnect scan supplies.
		/// </summary>
		public class RpcResponseAwaiter : INotifyCompletion, IRequest
		{
			protected Action Continuation;
			protected RpcResponse response;

			public AppCommon Target { get; protected set; }
			public bool IsCompleted { get; protected set; }

			/// <summary>
			/// The field initializer runs in both constructors. It captures the context of the
			/// thread that creates the awaiter, so a continuation returns to, for example, a UI
			/// thread.
			/// </summary>
			protected SynchronizationContext syncContext = SynchronizationContext.Current;

			internal RpcResponseAwaiter(AppCommon target)
			{
				Target = target;
			}

			internal RpcResponseAwaiter(Result status, byte[] data = null)
			{
				response = new RpcResponse { status = status, data = data };
				IsCompleted = true;
			}

			/// <summary>
			/// Interlocked.Exchange takes the continuation out atomically. If OnResponse and
			/// OnCompleted both reach this point at the same moment, only one of them gets a
			/// non-null continuation, so the continuation runs at most once.
			/// </summary>
			protected void Continue()
			{
				var continuation = Interlocked.Exchange(ref Continuation, null);
				if(continuation == null)
				{ return; }
				if(syncContext != null)
				{
					syncContext.Post(state => ((Action)state)(), continuation);
					return;
				}
				continuation();
			}

			/// <summary>
			/// Runs on a thread-pool thread. response is written before IsCompleted, so code that
			/// sees IsCompleted also sees the response through GetResult.
			/// </summary>
			public void OnResponse(Result result, byte[] data)
			{
				response = new RpcResponse { status = result, data = data };
				IsCompleted = true;
				Continue();
			}

			/// <summary>
			/// The continuation is stored first and IsCompleted is checked after. A response that
			/// lands between an await's IsCompleted check and this call still resumes the awaiting
			/// code.
			/// </summary>
			public void OnCompleted(Action continuation)
			{
				Volatile.Write(ref Continuation, continuation);
				if(IsCompleted)
				{
					Continue();
				}
			}

			public RpcResponse GetResult()
			{ return response; }

			public RpcResponseAwaiter GetAwaiter()
			{ return this; }

			// false: the continuation runs where the response arrives instead of the caller's context
			public RpcResponseAwaiter ConfigureAwait(bool continueOnCapturedContext)
			{ if(!continueOnCapturedContext) syncContext = null; return this; }
		}

		/// <summary>
		/// The handler takes (AppCommon, byte[], Action&lt;byte[]&gt;) and replies by calling the
		/// Action, which may happen later and from any thread. Each call of the Action posts an Ok
		/// answer; the caller's onAnswer uses the first one and drops the rest, because the entry
		/// is already gone. If the handler never calls it, the caller waits until a disconnect.
		/// </summary>
		private void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			MethodInfo mi = null;
			try
			{
				// GetMethod throws AmbiguousMatchException when overloads clash. The catch logs
				// it, and the call then takes the NotFound path below.
				mi = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>) });
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
			}
			// The NotFound answer goes back to the sender's peer id with the request's marker, so
			// the caller's entry is completed rather than left pending.
			if (mi == null)
			{
				var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, result = (int)Result.NotFound };

				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPCanswer),
					dest_peer_id = (byte)msg.src_peer_id
				});
				SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
				return;
			}

			// If the handler throws, the caller gets an Exception answer. If it had already
			// replied before throwing, that Ok arrives first and this answer is dropped.
			try
			{
				mi.Invoke(owner, new object[]{from, msgRPC.data, new Action<byte[]> ((retData)=>
				{
					var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, result = (int)Result.Ok, data = retData };
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpc,
						buf = MsgRPC.SerializeToBytes(msgRPCanswer),
						dest_peer_id = (byte)msg.src_peer_id
					});
				})});
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, result = (int)Result.Exception };
				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPCanswer),
					dest_peer_id = (byte)msg.src_peer_id
				});
			}
		}

		/// <summary>
		/// Unknown markers, such as a second answer to the same request or an answer after a
		/// disconnect, are ignored. The callback runs outside the lock on a thread-pool thread, and
		/// its exceptions are only logged.
		/// </summary>
		private void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			IRequest req = null;
			lock (this)
			{
				if(!requestMap.TryGetValue(msgRPC.marker, out req))
				{
					return;
				}
				requestMap.Remove(msgRPC.marker);
			}

			Task.Run(()=>
			{
				try
				{
					req.OnResponse((Result)msgRPC.result, msgRPC.data);
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
				}
			});
		}

		/// <summary>
		/// Works in two phases: it collects the markers under the lock, then removes each one under
		/// the lock again. An answer that arrives between the phases removes its entry first;
		/// requestMap[mark] then throws KeyNotFoundException, the outer catch logs it, and that
		/// request is still completed only once.
		/// </summary>
		private void onRequestDisconnected(AppCommon app)
		{
			List<int> marks = null;
			lock(this)
			{
				foreach(var obj in requestMap)
				{
					if (obj.Value.Target == app)
					{
						if(marks == null)
						{ marks = new List<int>(); }
						marks.Add(obj.Key);
					}
				}
			}
			if(marks != null)
			{
				foreach(var mark in marks)
				{
					try
					{
						IRequest req = null;
						lock(this)
						{
							req = requestMap[mark];
							requestMap.Remove(mark);
						}

						Task.Run(()=>
						{
							try
							{
								req.OnResponse(Result.Disconnected, null);
							}
							catch (Exception e)
							{
								SLog.Write(e.ToString());
							}
						});
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
					}
				}
			}
		}

		public void task(string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress = null, TaskPipeClient pipeClient = null)
		{ task(owner, method, data, answer, progress, pipeClient); }

		/// <summary>
		/// A task is a request with optional progress reports, cancellation and a two-way pipe.
		/// When progress is given, cancelling it sends task_cancel with this marker, and the host
		/// maps that to its running task through taskKey.
		/// </summary>
		public void task(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
		{
			if(!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
			{
				answer(Result.Disconnected, null);
				return;
			}

			int marker = 0;
			lock(this)
			{
				marker = taskRequestMarker++;
			}
			var taskRequest = new TaskRequest
			{
				Target = target,
				answer = answer,
				progress = progress,
				pipeClient = pipeClient,
				method = method
			};
			// The listener is added only when progress is supplied. onTaskAnswer and
			// onTaskDisconnected remove it again.
			if(!(progress is null))
			{
				taskRequest.progress_listener = ()=>
				{
					var msgRPC = new MsgRPC { marker = marker, method = method, code = MsgRPC.Code.task_cancel};
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpc,
						buf = MsgRPC.SerializeToBytes(msgRPC),
						dest_peer_id = (byte)target.PeerID
					});
				};
				progress.AddCancelRequestListener(taskRequest.progress_listener);
			}
			// The pipe client is bound before the request goes out, so Put can work as soon as the
			// host is running.
			if(!(pipeClient is null))
			{
				pipeClient.rpc = this;
				pipeClient.marker = marker;
			}
			lock(this)
			{
				taskRequestMap.Add(marker, taskRequest);
			}

			{
				// task_request_pipe makes the host look for the handler overload with a fifth
				// TaskPipeHost parameter.
				var msgRPC = new MsgRPC{ marker = marker, method = method, code = (pipeClient == null) ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe, data = data};
				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPC),
					dest_peer_id = (byte)target.PeerID
				});
			}
		}

		/// <summary>
		/// Callback form of a pending task. It carries its progress, cancel listener, pipe client
		/// and method for the handlers that look it up by marker.
		/// </summary>
		private class TaskRequest : ITaskRequest
		{
			public Action<Result, byte[]> answer;
			public AppCommon Target { get; set; }
			public TaskPipeClient pipeClient { get; set; }
			public string method { get; set; }
			public void OnResponse(Result status, byte[] data)
			{ answer(status, data); }
			public Action progress_listener { get; set; }
			public ralveto.ProgressAsyncInterface progress { get; set; }
		}

		public TaskResponseAwaiter taskAsync(string method, byte[] data, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
		{ return taskAsync(owner, method, data, progress, pipeClient); }

		/// <summary>
		/// Same flow as task, but the returned awaiter is itself the pending entry. When
		/// disconnected it returns an awaiter that has already completed.
		/// </summary>
		public TaskResponseAwaiter taskAsync(AppCommon target, string method, byte[] data, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
		{
			if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
			{
				return new TaskResponseAwaiter(Result.Disconnected, null);
			}

			int marker = 0;
			lock (this)
			{
				marker = taskRequestMarker++;
			}
			
			var taskRequest = new TaskResponseAwaiter(target)
			{
				progress = progress,
				pipeClient = pipeClient,
				method = method
			};
			if (!(progress is null))
			{
				taskRequest.progress_listener = () =>
				{
					var msgRPC = new MsgRPC { marker = marker, method = method, code = MsgRPC.Code.task_cancel };
					owner.Post(new Router.Msg
					 {
						 type = (byte)Router.Msg.Type.rpc,
						 buf = MsgRPC.SerializeToBytes(msgRPC),
						 dest_peer_id = (byte)target.PeerID
					 });
				};
				progress.AddCancelRequestListener(taskRequest.progress_listener);
			}

			if (!(pipeClient is null))
			{
				pipeClient.rpc = this;
				pipeClient.marker = marker;
			}
			lock (this)
			{
				taskRequestMap.Add(marker, taskRequest);
			}

			{
				var msgRPC = new MsgRPC { marker = marker, method = method, code = (pipeClient == null) ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe, data = data };
				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPC),
					dest_peer_id = (byte)target.PeerID
				});
			}

			return taskRequest;
		}

		/// <summary>
		/// Awaitable pending task. It adds the task fields to the awaiter so onTaskAnswer and the
		/// progress and pipe handlers can use it like a TaskRequest.
		/// </summary>
		public class TaskResponseAwaiter : RpcResponseAwaiter, ITaskRequest
		{
			internal TaskResponseAwaiter(AppCommon target) : base(target)
			{ }

			internal TaskResponseAwaiter(Result status, byte[] data = null) : base(status, data)
			{ }

			public Action progress_listener { get; set; }
			public ProgressAsyncInterface progress { get; set; }
			public TaskPipeClient pipeClient { get; set; }
			public string method { get; set; }
		}

		/// <summary>
		/// Removing the cancel listener first means that cancelling progress after the answer posts
		/// no task_cancel. The completion then runs on the thread pool, as for plain requests.
		/// </summary>
		private void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			ITaskRequest req = null;
			lock(this)
			{
				if(!taskRequestMap.TryGetValue(msgRPC.marker, out req))
				{
					return;
				}
				taskRequestMap.Remove(msgRPC.marker);
			}

			if(!(req.progress_listener is null))
			{
				req.progress.RemCancelRequestListener(req.progress_listener);
			}

			Task.Run(()=>
			{
				try
				{
					req.OnResponse((Result)msgRPC.result, msgRPC.data);
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
				}
			});
		}

		/// <summary>
		/// The entry stays in the map. Progress is applied synchronously on the receiving thread:
		/// first the operation with its complete and total counts, then the fraction and info.
		/// </summary>
		private void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			ITaskRequest req = null;
			lock(this)
			{
				if(!taskRequestMap.TryGetValue(msgRPC.marker, out req))
				{
					return;
				}
			}

			if (!(req.progress is null))
			{
				var pr = MsgProgress.Deserialize(msgRPC.data);
				req.progress.setOperation(pr.operation, pr.complete, pr.total);
				req.progress.set(pr.progress, pr.info);
			}
		}

		/// <summary>
		/// Host-to-caller pipe data goes to OnGet or OnGetControl synchronously on the receiving
		/// thread. Data for a finished task, or for a task without a pipe client, is dropped.
		/// </summary>
		private void onTaskPipeFromHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
		{
			ITaskRequest req = null;
			lock(this)
			{
				if(!taskRequestMap.TryGetValue(msgRPC.marker, out req))
				{
					return;
				}
			}
			if(req.pipeClient is null)
			{ return; }
			if(control)
			{
				req.pipeClient.OnGetControl?.Invoke(msgRPC.data);
			}
			else
			{
				req.pipeClient.OnGet?.Invoke(msgRPC.data);
			}
		}

		/// <summary>
		/// Caller side of a task pipe. Put and PutControl return false until task or taskAsync has
		/// bound rpc and marker, and again once the task's entry has left taskRequestMap.
		/// </summary>
		public class TaskPipeClient
		{
			public Action<byte[]> OnGet;
			public Action<byte[]> OnGetControl;
			public RPC rpc;
			public int marker;
			public bool Put(byte[] data)
			{ return put(data, false); }

			public bool PutControl(byte[] data)
			{ return put(data, true); }

			/// <summary>
			/// The method and target are read from the pending entry, so the host rebuilds the same
			/// taskKey, method &amp; this peer &amp; marker, and finds the running task.
			/// </summary>
			private bool put(byte[] data, bool control)
			{
				if(rpc is null)
				{ return false; }

				ITaskRequest req = null;
				lock(this)
				{
					if(!rpc.taskRequestMap.TryGetValue(marker, out req))
					{
						return false;
					}
				}

				var msgRPC = new MsgRPC { marker = marker, method = req.method, code = (control ? MsgRPC.Code.task_control_pipe_to_host : MsgRPC.Code.task_data_pipe_to_host), data = data };
				var msg = new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPC),
					dest_peer_id = (byte)req.Target.PeerID
				};
				rpc.owner.Post(msg);

				return true;
			}
		}

		/// <summary>
		/// Host side of a task pipe, created by onTaskRequest with task_key equal to the task's
		/// taskMap key. Put returns false once the task has been removed by its reply, a failure or
		/// a disconnect.
		/// </summary>
		public class TaskPipeHost
		{
			public Action<byte[]> OnGet;
			public Action<byte[]> OnGetControl;
			public RPC rpc;
			public string task_key;
			public bool Put(byte[] data)
			{ return put(data, false); }

			public bool PutControl(byte[] data)
			{ return put(data, true); }

			private bool put(byte[] data, bool control)
			{
				if(rpc is null)
				{ return false; }

				TasK task = null;
				lock(this)
				{
					if(!rpc.taskMap.TryGetValue(task_key, out task))
					{
						return false;
					}
				}

				// Only the marker travels. The caller finds its pending entry by marker alone and
				// sends it to the peer the request came from.
				var msgRPC = new MsgRPC{ code = (control ? MsgRPC.Code.task_control_pipe_from_host : MsgRPC.Code.task_data_pipe_from_host), marker = task.marker, data = data};
				var msg = new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPC),
					dest_peer_id = task.src_peer_id
				};
				rpc.owner.Post(msg);

				return true;
			}
		}

		/// <summary>
		/// Serving-side record of a running task: who started it, the progress that streams back to
		/// the caller, the optional pipe, and the marker and peer that answers go to.
		/// </summary>
		private class TasK
		{
			public AppCommon initiator;
			public ProgressAsyncInterface progress;
			public TaskPipeHost pipeHost;
			public int marker;
			public byte src_peer_id;
		}

		/// <summary>
		/// ProgressAsync is the progress type that onTaskRequest and the lock helpers create.
		/// doUpdate records value as reported and then runs the update callback, whose exceptions
		/// are logged rather than passed to the caller.
		/// </summary>
		public class ProgressAsync : ProgressAsyncBase
		{
			protected override void doUpdate()
			{
				if (update is null)
					return;

				value_reported = value;
				try
				{
					update(this);
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
				}
			}

			/// <summary>
			/// The message is set only for this one update and cleared afterwards, so later updates
			/// don't repeat the text. LockHost sends its lock, busy and request_free notices this
			/// way.
			/// </summary>
			public void post(string message)
			{
				this.message = message;
				doUpdate();
				this.message = null;
			}

			public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true)
				: base(update, isMainThreadUpdate)
			{ }
		}

		/// <summary>
		/// Resolves the handler by reflection: (AppCommon, byte[], Action&lt;byte[]&gt;,
		/// ProgressAsyncInterface), plus TaskPipeHost for pipe requests. It registers a TasK under
		/// taskKey, invokes the handler and leaves the TasK registered until the reply Action runs.
		/// This lets the handler return at once and reply later while cancel and pipe messages
		/// still find it.
		/// </summary>
		private void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool asPipe)
		{
			MethodInfo mi = null;
			try
			{
				if(asPipe)
				{
					mi = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface), typeof(TaskPipeHost) });
				}
				else
				{
					mi = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface)});
				}
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
			}
			if (mi == null)
			{
				var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.NotFound };

				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPCanswer),
					dest_peer_id = (byte)msg.src_peer_id
				});
				SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
				return;
			}
			TaskPipeHost pipeHost = null;
			if(asPipe)
			{
				// The pipe host's key is the same string the TasK is stored under, so Put can find
				// the task's marker and peer.
				pipeHost = new TaskPipeHost{ rpc = this, task_key = taskKey(msg, msgRPC)};
			}
			var task = new TasK
			{
				initiator = from,
				progress = new ProgressAsync((pr)=>
				{
					// The message is built with code task_answer and then switched to
					// task_progress; its result stays at the default 0.
					var msgRPCprogress = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker };
					msgRPCprogress.code = MsgRPC.Code.task_progress;
					// Every update is sent as a snapshot: the fraction with its info text, and the
					// current operation with its complete and total counts. The caller applies
					// these through setOperation and set in onTaskProgress.
					float progress = pr.Get(out var info);
					long complete = 0, total = 0;
					MsgProgress pro;
					pro = new MsgProgress{ progress = progress, info = info, operation = pr.GetOperation(out complete, out total), complete = complete, total = total};
					msgRPCprogress.data = MsgProgress.SerializeToBytes(pro);
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpc,
						buf = MsgRPC.SerializeToBytes(msgRPCprogress),
						dest_peer_id = (byte)msg.src_peer_id
					});
				}),
				pipeHost = pipeHost,
				marker = msgRPC.marker,
				src_peer_id = msg.src_peer_id
			};
			// Dictionary.Add throws ArgumentException when the same method, sender peer and marker
			// are still running, for example a second "lock&5&12". That request is answered with
			// Dublicate and the running task is left untouched.
			try
			{
				lock(this)
				{
					taskMap.Add(taskKey(msg, msgRPC), task);
				}
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.Dublicate };
				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPCanswer),
					dest_peer_id = (byte)msg.src_peer_id
				});
				return;
			}

			// If the handler throws, its TasK is removed and the caller gets an Exception answer.
			// If the handler had already replied, the removal does nothing and the caller drops
			// this second answer.
			try
			{
				if(asPipe)
				{
					mi.Invoke(owner, new object[]{from, msgRPC.data, new Action<byte[]> ((retData)=>
					{
						// The TasK is removed before the answer is posted, so cancel or pipe
						// messages that come after the answer find no task.
						taskRemoveFromMap(msg, msgRPC);
						var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.Ok, data = retData };
						owner.Post(new Router.Msg
						{
							type = (byte)Router.Msg.Type.rpc,
							buf = MsgRPC.SerializeToBytes(msgRPCanswer),
							dest_peer_id = msg.src_peer_id
						});
					}), task.progress, pipeHost});
				}
				else
				{
					mi.Invoke(owner, new object[]{from, msgRPC.data, new Action<byte[]> ((retData)=>
					{
						taskRemoveFromMap(msg, msgRPC);
						var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.Ok, data = retData };
						owner.Post(new Router.Msg
						{
							type = (byte)Router.Msg.Type.rpc,
							buf = MsgRPC.SerializeToBytes(msgRPCanswer),
							dest_peer_id = msg.src_peer_id
						});
					}), task.progress});
				}
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				taskRemoveFromMap(msg, msgRPC);
				var msgRPCanswer = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.Exception };
				owner.Post(new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpc,
					buf = MsgRPC.SerializeToBytes(msgRPCanswer),
					dest_peer_id = msg.src_peer_id
				});
			}
		}

		/// <summary>
		/// Cancel is keyed like the task itself. CancelRequest runs while this RPC's lock is held,
		/// so the handler's cancel listeners, LockHost's among them, run under it too.
		/// </summary>
		private void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			var key = taskKey(msg, msgRPC);
			lock(this)
			{
				if(taskMap.TryGetValue(key, out var task))
				{
					task.progress.CancelRequest();
				}
			}
		}

		/// <summary>
		/// Caller-to-host pipe data goes synchronously to the pipe host's OnGet or OnGetControl. It
		/// is dropped for unknown tasks and for tasks that have no pipe.
		/// </summary>
		private void onTaskPipeToHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
		{
			var key = taskKey(msg, msgRPC);
			TasK task = null;
			lock(this)
			{
				if(!taskMap.TryGetValue(key, out task))
				{
					return;
				}
			}
			if(task.pipeHost is null)
			{ return; }
			if(control)
			{
				task.pipeHost.OnGetControl?.Invoke(msgRPC.data);
			}
			else
			{
				task.pipeHost.OnGet?.Invoke(msgRPC.data);
			}
		}

		/// <summary>
		/// Removing a key that is absent does nothing, so a reply that runs after a disconnect or a
		/// failure has removed the task is harmless.
		/// </summary>
		private void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
		{
			var key = taskKey(msg, msgRPC);
			lock(this)
			{
				if(taskMap.TryGetValue(key, out var task))
				{
					taskMap.Remove(key);
				}
			}
		}

		/// <summary>
		/// For example, method "lock" from peer 5 with marker 12 gives "lock&amp;5&amp;12". The
		/// peer id keeps apart two callers that happen to use the same marker.
		/// </summary>
		private static string taskKey(Router.Msg msg, MsgRPC msgRPC)
		{ return string.Join("&", msgRPC.method, msg.src_peer_id, msgRPC.marker); }

		/// <summary>
		/// Handles both roles. Tasks this side sent to the lost app are completed with Disconnected
		/// directly on this thread, not through Task.Run. Tasks the lost app started here are
		/// removed and then told to cancel.
		/// </summary>
		private void onTaskDisconnected(AppCommon app)
		{
			List<int> marks = null;
			lock(this)
			{
				foreach(var obj in taskRequestMap)
				{
					if (obj.Value.Target == app)
					{
						if(marks == null)
						{ marks = new List<int>(); }
						marks.Add(obj.Key);
					}
				}
			}
			if(marks != null)
			{
				foreach(var mark in marks)
				{
					try
					{
						ITaskRequest req = null;
						lock(this)
						{
							req = taskRequestMap[mark];
							taskRequestMap.Remove(mark);
						}

						if(!(req.progress_listener is null))
						{
							req.progress.RemCancelRequestListener(req.progress_listener);
						}

						// An exception from the callback is caught and logged by the catch below,
						// and the loop goes on with the next marker.
						req.OnResponse(Result.Disconnected, null);
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
					}
				}
			}

			List<string> task_keys = null;
			lock(this)
			{
				foreach(var obj in taskMap)
				{
					if (obj.Value.initiator == app)
					{
						if(task_keys == null)
						{ task_keys = new List<string>(); }
						task_keys.Add(obj.Key);
					}
				}
			}
			if(task_keys != null)
			{
				foreach(var task_key in task_keys)
				{
					try
					{
						TasK task = null;
						lock(this)
						{
							task = taskMap[task_key];
							taskMap.Remove(task_key);
						}

						// The TasK leaves the map before cancellation is requested. When the
						// handler reacts, its TaskPipeHost.Put already returns false and its reply
						// finds nothing to remove.
						task.progress.CancelRequest();
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
					}
				}
			}
		}

		public ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock)
		{ return requestLock(owner, method, data, on_lock); }

		/// <summary>
		/// begin_lock runs at most once. It runs with Ok when the host's progress message is
		/// LockHost.MsgLocked, or with the task's result if the task ends first. do_lock clears
		/// itself on its first call, so a grant followed by the answer calls begin_lock only once.
		/// If begin_lock throws, the progress is cancelled, which sends task_cancel and takes this
		/// caller out of the host's queue.
		/// </summary>
		public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<Result> begin_lock)
			{
				ProgressAsync progress = null;
				Action<Result> do_lock = null;
				
				do_lock = (Result res)=>
				{
					do_lock = null;
					try
					{
						begin_lock(res);
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
						progress?.CancelRequest();
					}
				};

				progress = new ProgressAsync((prs)=>
				{
					// Once begin_lock has run, later progress updates do nothing.
					if(do_lock == null)
					{ return; }

					prs.Get(out var msg);
					if(string.Equals(LockHost.MsgLocked, msg))
					{
						do_lock(Result.Ok);
						return;
					}
				}, false);

				task(target, method, data, (res, res_data)=>
				{
					do_lock?.Invoke(res);
				}, progress);

				// The lock is held until the caller cancels this progress. The cancel fires the
				// listener that task added, and that listener posts task_cancel.
				return progress;
			}

		public ProgressAsyncInterface requestLock(string method, byte[] data, Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
		{ return requestLock(owner, method, data, on_busy, on_lock, on_request_free, on_end, on_custom); }

		/// <summary>
		/// Every host notice is routed by its text. "lock" goes to on_lock. "busy 7" calls on_busy
		/// with peer 7, the current holder. "request_free 4" calls on_request_free with peer 4, a
		/// waiter. Any other text goes to on_custom. If the number doesn't parse, the peer stays 0.
		/// </summary>
		public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
		{
			var progress = new ProgressAsync((prs)=>
			{
				int peerId = 0;

				prs.Get(out var msg);
				if(string.Equals(LockHost.MsgLocked, msg))
				{
					on_lock(prs);
					return;
				}
				if(msg.StartsWith("busy "))
				{
					int.TryParse(msg.Substring("busy ".Length), out peerId);
					on_busy(prs, peerId);
					return;
				}
				if(msg.StartsWith("request_free "))
				{
					int.TryParse(msg.Substring("request_free ".Length), out peerId);
					on_request_free(prs, peerId);
					return;
				}
				on_custom?.Invoke(prs, msg);
			}, false);

			// TaskEnded is set before on_end, so on_end already sees the progress marked as
			// finished.
			task(target, method, data, (res, res_data)=>
			{
				progress.TaskEnded = true;
				on_end(res);
			}, progress);

			return progress;
		}

		/// <summary>
		/// Serving-side FIFO lock. Each waiter is a running task whose progress carries the host's
		/// notices, and the head of the queue holds the lock. An item stays queued until its
		/// progress is cancelled, either by the caller's task_cancel or by the caller's disconnect.
		/// </summary>
		public class LockHost
		{
			public const string MsgLocked = "lock";

			public virtual string id => "";

			/// <summary>
			/// The lock counts as held whenever any item is queued, because the head is the holder.
			/// </summary>
			public bool IsLocked
			{
				get
				{
					lock(this)
					{
						return queue.Count > 0;
					}
				}
			}

			/// <summary>
			/// locked and unlocked run inside lock(this), so overrides must not wait on other
			/// threads that need this LockHost.
			/// </summary>
			protected virtual void locked(AppCommon app)
			{ }

			protected virtual void unlocked(AppCommon app)
			{ }

			/// <summary>
			/// The item's progress has to be a ProgressAsync, which is the type onTaskRequest
			/// supplies. With any other type the as cast gives null and the call throws
			/// NullReferenceException.
			/// </summary>
			protected void post(Item item, string msg)
			{
				(item.progress as ProgressAsync).post(msg);
			}

			/// <summary>
			/// Example: A arrives at an empty queue and gets "lock". B then gets "busy &lt;A's
			/// peer&gt;", and A gets "request_free &lt;B's peer&gt;". C then gets "busy &lt;A's
			/// peer&gt;", and A gets "request_free &lt;C's peer&gt;". Only the holder hears about
			/// new waiters.
			/// </summary>
			private void addRequest(Item item)
			{
				lock(this)
				{
					queue.AddLast(item);
					if(queue.Count == 1)
					{
						post(item, MsgLocked);
						locked(item.app);
						return;
					}
					var first = queue.First;
					post(item, string.Format("busy {0}", first.Value.app.PeerID));
					post(first.Value, string.Format("request_free {0}", item.app.PeerID));
				}
			}

			/// <summary>
			/// Items no longer in the queue are ignored, so a repeated cancel has no effect. When
			/// the holder leaves, the next item gets "lock". When the holder was the last item,
			/// unlocked runs with the departing app. A waiter that leaves from the middle of the
			/// queue notifies nobody.
			/// </summary>
			private void onCancel(Item item)
			{
				lock(this)
				{
					if(!queue.Contains(item))
					{ return; }

					bool wasFirst = item == queue.First.Value;
					queue.Remove(item);
					try
					{
						item.on_end();
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
					}
					if(wasFirst)
					{
						if(queue.Count > 0)
						{
							var next = queue.First;
							post(next.Value, MsgLocked);
							locked(next.Value.app);
							return;
						}
						unlocked(item.app);
					}
				}
			}

			/// <summary>
			/// Call this from a task handler with the task's progress. on_end runs when the item
			/// leaves the queue. The cancel listener unregisters itself before calling onCancel, so
			/// it handles cancellation once.
			/// </summary>
			public void requestLock(AppCommon from, Action on_end, ProgressAsyncInterface progress)
			{
				var item = new Item{ app = from, on_end = on_end, progress = progress };
				progress.Threshold = -0.01f;
				Action on_cancel = null;
				on_cancel = ()=>
				{
					progress.RemCancelRequestListener(on_cancel);
					onCancel(item);
				};
				progress.AddCancelRequestListener(on_cancel);
				addRequest(item);
			}

			protected LinkedList<Item> queue = new LinkedList<Item>();

			protected class Item
			{
				public AppCommon app;
				public Action on_end;
				public ProgressAsyncInterface progress;
			}
		}

		public Locker NewLocker(string method, string key)
		{ return new Locker(this, owner, method, key);}

		public Locker NewLocker(AppCommon target, string method, string key)
		{ return new Locker(this, target, method, key);}

		/// <summary>
		/// Reads only the first notice. On "lock" it returns the held Locker. Anything else, such
		/// as "busy 3" (returned as Ok with peer 3) or an end, disposes the Locker, which cancels
		/// the task and removes it from the host's queue, and returns a null Locker.
		/// </summary>
		public async Task<(Locker locker, Result result, int peerId)> TryLockAsync(string method, string key)
		{
			var locker = new RPC.Locker(this, owner, method, key);
			var cmd = await locker.ReadAsync(default);
			switch(cmd.typeEnum)
			{
				case Locker.Cmd.TypeEnum.Lock:
					return (locker, cmd.result, cmd.peerId);
				default:
					locker.Dispose();
					return (null, cmd.result, cmd.peerId);
			}
		}

		/// <summary>
		/// Turns every progress notice and the task's end into a Cmd in an unbounded channel, in
		/// arrival order, for ReadAsync or LockAsync to take. Dispose cancels the task, which gives
		/// up the lock or the place in the queue.
		/// </summary>
		public class Locker: IDisposable
		{
			private string method;
			private ProgressAsync progress;
			public ChannelReader<Cmd> ReaderCmd => channel?.Reader;
			private Channel<Cmd> channel;
			private CancellationTokenSource cancellationTokenSourceEnd;

			/// <summary>
			/// Skips Busy, RequestFree and Custom until the lock is granted (Ok) or the task ends
			/// (Disconnected). Cancellation of the token and any other failure while reading also
			/// give Disconnected.
			/// </summary>
			public async Task<Result> LockAsync(CancellationToken cancellationToken)
			{
				while(true)
				{
					var ch = channel;
					if(ch == null)
					{ return Result.Disconnected; }
					try
					{
						Cmd cmd = await ch.Reader.ReadAsync(cancellationToken);
						switch(cmd.typeEnum)
						{
							case Cmd.TypeEnum.Lock:
								return Result.Ok;
							case Cmd.TypeEnum.End:
								return Result.Disconnected;
						}
					}
					catch
					{
						return Result.Disconnected;
					}
				}
			}

			/// <summary>
			/// Returns one Cmd. After Dispose, or when the read fails, it returns a synthetic End
			/// with Disconnected and peer -1.
			/// </summary>
			public async Task<Cmd> ReadAsync(CancellationToken cancellationToken)
			{
					var ch = channel;
					if(ch == null)
					{ return new Cmd(Cmd.TypeEnum.End, Result.Disconnected, -1, null); }

					try
					{
						return await ch.Reader.ReadAsync(cancellationToken);
					}
					catch
					{
						return new Cmd(Cmd.TypeEnum.End, Result.Disconnected, -1, null);
					}
			}

			/// <summary>
			/// This token is cancelled when the remote task ends, so work done under the lock can
			/// stop with it. After Dispose it is CancellationToken.None.
			/// </summary>
			public CancellationToken TokenEnd => cancellationTokenSourceEnd?.Token ?? CancellationToken.None;

			/// <summary>
			/// If the channel is gone after Dispose, ch?. gives null, null == false is false, and
			/// the loop ends without writing.
			/// </summary>
			private void writeCmd(Cmd cmd)
			{
				var ch = channel;
				while(ch?.Writer.TryWrite(cmd) == false)
				{}
			}


			/// <summary>
			/// Parses the host's notices the same way requestLock does. A peer number that doesn't
			/// parse becomes 0.
			/// </summary>
			private void progressUpdate(ProgressAsyncInterface prs)
			{
				int peerId = 0;
				prs.Get(out var msg);
				if(string.Equals(LockHost.MsgLocked, msg))
				{
					writeCmd(new Cmd(Cmd.TypeEnum.Lock, Result.Ok, -1, msg));
					return;
				}
				if(msg.StartsWith("busy "))
				{
					int.TryParse(msg.Substring("busy ".Length), out peerId);
					writeCmd(new Cmd(Cmd.TypeEnum.Busy, Result.Ok, peerId, msg));
					return;
				}
				if(msg.StartsWith("request_free "))
				{
					int.TryParse(msg.Substring("request_free ".Length), out peerId);
					writeCmd(new Cmd(Cmd.TypeEnum.RequestFree, Result.Ok, peerId, msg));
					return;
				}
				writeCmd(new Cmd(Cmd.TypeEnum.Custom, Result.Ok, -1, msg));
			}

			/// <summary>
			/// End is queued before the token is cancelled, so a reader woken by the token finds
			/// End waiting. The empty catch covers a source that Dispose disposes at that same
			/// moment.
			/// </summary>
			private void taskEnd(RPC.Result res, byte[] res_data)
			{
				writeCmd(new Cmd(Cmd.TypeEnum.End, res, -1, null));
				try
				{
					cancellationTokenSourceEnd?.Cancel();
				}
				catch
				{ }
			}

			/// <summary>
			/// Clearing progress first makes a second Dispose do nothing. CancelRequest sends
			/// task_cancel, and the host's LockHost then either passes the lock on or removes this
			/// waiter.
			/// </summary>
			public void Dispose()
			{
				var prs = progress;
				progress = null;
				if(prs != null)
				{
					cancellationTokenSourceEnd.Dispose();
					prs.CancelRequest();
					channel = null;
					cancellationTokenSourceEnd = null;
				}
			}

			/// <summary>
			/// The request goes out from the constructor, with key as a MsgArg string. Notices may
			/// reach the channel before the caller starts reading, and the unbounded channel holds
			/// them until then.
			/// </summary>
			public Locker(RPC rpc, AppCommon target, string method, string key)
			{
				this.method = method;
				channel = Channel.CreateUnbounded<Cmd>();
				progress = new ProgressAsync(progressUpdate, false);
				cancellationTokenSourceEnd = new CancellationTokenSource();
				rpc.task(target, method, MsgArg.SerializeToBytes(new MsgArg{asString = key}), taskEnd, progress);
			}

			/// <summary>
			/// One lock notice: its kind, the task result (Ok except on End), the peer parsed from
			/// busy or request_free (otherwise -1) and the raw text.
			/// </summary>
			public readonly struct Cmd
			{
				public enum TypeEnum
				{
					Lock,
					Busy,
					RequestFree,
					Custom,
					End
				}

				public readonly TypeEnum typeEnum;
				public readonly Result result;
				public readonly int peerId;
				public readonly string message;

				public Cmd(TypeEnum typeEnum, Result result, int peerId, string message)
				{
					this.typeEnum = typeEnum;
					this.result = result;
					this.peerId = peerId;
					this.message = message;
				}
			}
		}

		private void onRequestTDisconnected(AppCommon app)
		{
			onRequestClientTDisconnected(app);
			onRequestServiceTDisconnected(app);
		}

		/// <summary>
		/// Routes typed messages by code. The two progress request codes differ only in whether the
		/// service gets a progress reporter, an enumerable, or both.
		/// </summary>
		public void OnInputMsgRPCT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT)
		{
			switch(msgRPCT.code)
			{
				case MsgRPCT.Code.action:
					onActionT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.action_broadcast:
					onActionBroadcastT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.progress:
					onProgressT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.answer:
					onAnswerT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.request:
					onRequestT(from, msg, msgRPCT, false, false);
					break;
				case MsgRPCT.Code.request_progress:
					onRequestT(from, msg, msgRPCT, true, false);
					break;
				case MsgRPCT.Code.request_progress_enumerable:
					onRequestT(from, msg, msgRPCT, true, true);
					break;
				case MsgRPCT.Code.cancel:
					onCancelT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.enumerable_move_next:
					onMoveNextT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.enumerable_next_pack:
					onNextPackT(from, msg, msgRPCT);
					break;
				case MsgRPCT.Code.enumerable_finish:
					onFinishT(from, msg, msgRPCT);
					break;
			}
		}

		/// <summary>
		/// Scans each assembly once. The scan runs inside lock(Assemblies), which the
		/// Register*Service methods take too; Monitor locks are reentrant, so a service's Register
		/// method called during the scan can register on the same thread.
		/// </summary>
		public static void RegisterServices(Assembly assembly)
		{
			if(assembly == null)
			{ return; }

			lock(Assemblies)
			{
				if(Assemblies.Contains(assembly))
				{ return; }
				Assemblies.Add(assembly);
				Type[] types;
				// Types whose base lives in an assembly this runtime lacks (WPF's Application under
				// Mono, or a field's WPF control type) don't load; the others are still registered.
				try { types = assembly.GetTypes(); }
				catch(ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
				// A type that fails to load at this point is skipped, and the scan continues with
				// the rest.
				foreach(var type in types)
				{
					try
					{
						TryRegisterClient(type);
						TryRegisterService(type);
					}
					catch(TypeLoadException) { }
				}
			}
		}

		/// <summary>
		/// Any type assignable to RpcClient gets one instance, made through its parameterless
		/// constructor, for each interface whose attribute is named RpcActorAttribute or RpcActor.
		/// The attribute is matched by name, so its namespace doesn't matter.
		/// </summary>
		private static void TryRegisterClient(Type type)
		{
			if(!typeof(RpcClient).IsAssignableFrom(type))
			{ return; }

			foreach(var iface in type.GetInterfaces())
			{
				if(iface.CustomAttributes.Any(attr => attr.AttributeType.Name == "RpcActorAttribute" || attr.AttributeType.Name == "RpcActor"))
				{
					Register(iface, type);
				}
			}
		}

		/// <summary>
		/// Any type assignable to RpcService has its public static parameterless Register method
		/// called once, however many of its interfaces carry the attribute. Only the full name
		/// RpcActorAttribute counts here.
		/// </summary>
		private static void TryRegisterService(Type type)
		{
			if(!typeof(RpcService).IsAssignableFrom(type))
			{ return; }

			foreach(var iface in type.GetInterfaces())
			{
				if(iface.CustomAttributes.Any(attr => attr.AttributeType.Name == "RpcActorAttribute"))
				{
					var register = type.GetMethod("Register", BindingFlags.Public | BindingFlags.Static);
					if(register != null)
					{
						register.Invoke(null, null);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Scans T's assembly on demand and then looks T up as the interface type. It returns null
		/// when no client implements that interface.
		/// </summary>
		public static T GetClient<T>() where T : class
		{
			RegisterServices(Assembly.GetAssembly(typeof(T)));
			if(InstantiatedRpcClients.TryGetValue(typeof(T), out var client))
			{
				return client as T;
			}
			return default(T);
		}

		/// <summary>
		/// The exception is not caught by RegisterServices, so it ends that assembly's scan. The
		/// assembly stays in Assemblies and is not scanned again.
		/// </summary>
		private static void Register(Type interfaceType, Type type)
		{
			if(InstantiatedRpcClients.TryGetValue(interfaceType, out var registered))
			{
				throw new Exception("Type " + registered.GetType().FullName + " was already registered for " + interfaceType.FullName + ". You tried to register " + type.FullName + ". Note that there should be just single registered client type for interface with RpcActorAttribute.");
			}
			var instance = Activator.CreateInstance(type);
			InstantiatedRpcClients.Add(interfaceType, instance);
		}

		/// <summary>
		/// The hash selects the receiver's ActionServices entry. memberName only travels as
		/// AppOpName for the receiver's not-found log. The returned task is already complete and
		/// says nothing about delivery.
		/// </summary>
		public Task actionT(ulong method_hash, byte[] data, AppCommon to_app, [CallerMemberName] string memberName = "")
		{
			MsgRPCT msgRPCT = new MsgRPCT{ code = MsgRPCT.Code.action, method_hash = method_hash, data = data, AppOpName = memberName};
			owner.Post(MsgRPCT.SerializeToBytes(msgRPCT), (byte)Router.Msg.Type.rpcT_action, to_app, false);
			return Task.CompletedTask;
		}

		/// <summary>
		/// The handler gets this side's owner and the sender, and runs on the thread pool. The task
		/// Task.Run returns is not observed.
		/// </summary>
		private void onActionT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT)
		{
			if (!ActionServices.TryGetValue(msgRPCT.method_hash, out var action))
			{
				SLog.Write($"rpc.onActionT: method '{msgRPCT.method_hash}' with name '{msgRPCT.AppOpName}' not found");
				return;
			}

			Task.Run(()=>action(owner, from, msgRPCT.data));
		}

		/// <summary>
		/// Wraps a synchronous handler into the async table and returns a completed task after it
		/// runs.
		/// </summary>
		public static bool RegisterActionService(ulong method_hash, RpcAction action)
		{
			return RegisterActionService(method_hash, (from, to, data) =>
			{
				action(from, to, data);
				return Task.CompletedTask;
			});
		}
		
		public static bool RegisterActionService(ulong method_hash, RpcActionAsync action)
		{
			lock (Assemblies)
			{
				if (ActionServices.ContainsKey(method_hash))
				{
					var e = $"RpcActionService register dublicate {method_hash}";
					SLog.Write(e);
					throw new Exception(e);
				}
				ActionServices.Add(method_hash, action);
			}
			return true;
		}

		/// <summary>
		/// Uses the action router type with code action_broadcast, so receivers look the hash up in
		/// ActionBroadcastServices instead of ActionServices.
		/// </summary>
		public Task actionBroadcastT(ulong method_hash, byte[] data, [CallerMemberName] string memberName = "")
		{
			MsgRPCT msgRPCT = new MsgRPCT { code = MsgRPCT.Code.action_broadcast, method_hash = method_hash, data = data, AppOpName = memberName };
			owner.PostBroadcast(MsgRPCT.SerializeToBytes(msgRPCT), (byte)Router.Msg.Type.rpcT_action);
			return Task.CompletedTask;
		}
		
		/// <summary>
		/// An unknown hash is ignored without a log entry. The handler is called on the receiving
		/// thread and its task is not awaited, so an async handler runs synchronously up to its
		/// first await.
		/// </summary>
		private void onActionBroadcastT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT)
		{
			if (!ActionBroadcastServices.TryGetValue(msgRPCT.method_hash, out var action))
			{ return; }
			action(from, msgRPCT.data);
		}

		public static bool RegisterActionBroadcastService(ulong method_hash, RpcActionBroadcast action)
		{
			return RegisterActionBroadcastService(method_hash, (from, data) =>
			{
				action(from, data);
				return Task.CompletedTask;
			});
		}
		
		public static bool RegisterActionBroadcastService(ulong method_hash, RpcActionBroadcastAsync action)
		{
			lock (Assemblies)
			{
				if (ActionBroadcastServices.ContainsKey(method_hash))
				{
					var e = String.Format("RpcActionBroadcastService register dublicate {0}", method_hash);
					SLog.Write(e);
					throw new Exception(e);
				}
				ActionBroadcastServices.Add(method_hash, action);
			}
			return true;
		}

		public static bool RegisterRequestService(ulong method_hash, RpcRequest func)
		{
			lock (Assemblies)
			{
				if (RequestServices.ContainsKey(method_hash))
				{
					var e = String.Format("RpcRequestService register dublicate {0}", method_hash);
					SLog.Write(e);
					throw new Exception(e);
				}
				RequestServices.Add(method_hash, func);
			}
			return true;
		}

		/// <summary>
		/// Turns the callback into a task. TrySetResult keeps the first result, so a late second
		/// callback changes nothing. When disconnected, the task has already completed when it is
		/// returned.
		/// </summary>
		public Task<(Result res, byte[] result)> requestTAsync(ulong method_hash, AppCommon target, AppOp.Context ctx, byte[] arg)
		{
			TaskCompletionSource<(Result res, byte[] result)> tcs = new TaskCompletionSource<(Result result, byte[] b)>();

			requestT(method_hash, false, target, ctx, null, arg, (res, x) => { tcs.TrySetResult((res, x)); });

			return tcs.Task;
		}
		
		public Task<(Result res, byte[] result)> requestTAsync(ulong method_hash, AppCommon target, AppOp.Context ctx, AppOp.IProgressReporter pr, byte[] arg)
		{
			TaskCompletionSource<(Result res, byte[] result)> tcs = new TaskCompletionSource<(Result result, byte[] b)>();
			
			requestT(method_hash, true, target, ctx, pr, arg, (res, x) => { tcs.TrySetResult((res, x)); });

			return tcs.Task;
		}
		
		/// <summary>
		/// The service on the target pulls the items of enumerable one at a time through
		/// enumerable_move_next messages, which onMoveNextT answers.
		/// </summary>
		public Task<(Result res, byte[] result)> requestTAsync(ulong method_hash, AppCommon target, AppOp.Context ctx, AppOp.IProgressReporter pr, byte[] arg, IAsyncEnumerable<byte[]> enumerable)
		{
			TaskCompletionSource<(Result res, byte[] result)> tcs = new TaskCompletionSource<(Result result, byte[] b)>();
			
			requestT(method_hash, true, target, ctx, pr, arg, (res, x) => { tcs.TrySetResult((res, x)); }, enumerable);

			return tcs.Task;
		}
		
		/// <summary>
		/// Flow: check the links (a null target counts as disconnected), take a marker, hook the
		/// context's cancellation to a cancel message, store the pending entry and post the
		/// request. The entry is stored before posting so that progress and answers find it.
		/// </summary>
		private void requestT(ulong method_hash, bool useProgress, AppCommon target, AppOp.Context ctx, AppOp.IProgressReporter pr, byte[] data, Action<Result, byte[]> answer, IAsyncEnumerable<byte[]> enumerable = null)
		{
			if(!owner.AppMaster.IsConnected || !owner.IsConnected || target?.IsConnected != true)
			{
				answer(Result.Disconnected, null);
				return;
			}

			int marker = 0;
			lock(_requestTClientMap)
			{
				marker = requestTMarker++;
			}

			CancellationTokenRegistration reg = default;
			// Register would run an already-cancelled token's callback at once, before the request
			// exists on the target. That case is handled after the post below instead, so the
			// cancel follows the request.
			if (ctx.CancellationToken.CanBeCanceled && !ctx.CancellationToken.IsCancellationRequested)
			{
				reg = ctx.CancellationToken.Register(() =>
				{
					if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
						return;

					var msgRPCT = new MsgRPCT { marker = marker, method_hash = method_hash, code = MsgRPCT.Code.cancel };
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpcT,
						buf = MsgRPCT.SerializeToBytes(msgRPCT),
						dest_peer_id = (byte)target.PeerID
					});
				});
			}
			// The entry keeps the registration, so the answer or the disconnect scan can dispose
			// it; a cancellation after that posts nothing.
			var req = new RequestClientT(target, reg, pr, answer);
			if (enumerable != null)
			{
				// The enumerator is created now, but nothing is read until the service's first
				// move_next arrives.
				req.Enumerator = enumerable.GetAsyncEnumerator();
				req.MethodHash = method_hash;
			}
			lock (_requestTClientMap)
			{
				_requestTClientMap.Add(marker, req);
			}

			MsgRPCT.Code code;
			if (enumerable != null)
			{
				code = MsgRPCT.Code.request_progress_enumerable;
			}
			else if (useProgress)
			{
				code = MsgRPCT.Code.request_progress;
			}
			else
			{
				code = MsgRPCT.Code.request;	
			}

			var msgRPCT = new MsgRPCT { code = code, marker = marker, method_hash = method_hash, data = data, AppOpName = ctx.AppOpName };
			owner.Post(new Router.Msg
			{
				type = (byte)Router.Msg.Type.rpcT,
				buf = MsgRPCT.SerializeToBytes(msgRPCT),
				dest_peer_id = (byte)target.PeerID
			});
			// A context cancelled before or during the call gets its cancel posted right after the
			// request, so the target already has the request when the cancel arrives.
			if (ctx.CancellationToken.IsCancellationRequested)
			{
				if (owner.AppMaster.IsConnected && owner.IsConnected && target.IsConnected)
				{
					msgRPCT = new MsgRPCT { marker = marker, method_hash = method_hash, code = MsgRPCT.Code.cancel };
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpcT,
						buf = MsgRPCT.SerializeToBytes(msgRPCT),
						dest_peer_id = (byte)target.PeerID
					});
				}
			}
		}

		/// <summary>
		/// The entry stays in the map. Reports reach pr synchronously on the receiving thread, and
		/// messages without data are ignored.
		/// </summary>
		private void onProgressT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT)
		{
			if (msgRPCT.data == null) { return; }
			RequestClientT req = null;
			lock (_requestTClientMap)
			{
				if(!_requestTClientMap.TryGetValue(msgRPCT.marker, out req))
				{
					return;
				}
			}

			if (req.pr == null)
				return;

			AppOp.ProgressReporterCmd pr = AppOp.ProgressReporterCmd.Deserialize(msgRPCT.data);
			req.pr.Report(pr);
		}

		/// <summary>
		/// The registration is disposed and the entry removed under the lock. The answer then runs
		/// on the thread pool, and its exceptions are logged.
		/// </summary>
		private void onAnswerT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT)
		{
			RequestClientT req = null;
			lock (_requestTClientMap)
			{
				if (!_requestTClientMap.TryGetValue(msgRPCT.marker, out req))
				{
					return;
				}
				
				req.cancellationTokenRegistration.Dispose();
				_requestTClientMap.Remove(msgRPCT.marker);
			}

			Task.Run(() =>
			{
				try
				{
					req.OnResponse((Result)msgRPCT.result, msgRPCT.data);
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
				}
			});
		}

		/// <summary>
		/// Serves the service's pull for the next item. With two items, the first two pulls get
		/// enumerable_next_pack with item 1 and then item 2, and the third gets enumerable_finish.
		/// For an unknown marker the enumerator is null, so finish is sent at once with method hash
		/// 0.
		/// </summary>
		private void onMoveNextT(AppCommon from, Router.Msg msg, MsgRPCT msgRpct)
		{
			var marker = msgRpct.marker;
			System.Collections.Generic.IAsyncEnumerator<byte[]> enumerator = null;
			ulong methodHash = 0;
			lock (_requestTClientMap)
			{
				if (_requestTClientMap.TryGetValue(marker, out var req))
				{
					if (req != null)
					{
						enumerator = req.Enumerator;
						methodHash = req.MethodHash;
					}
				}
			}

			async Task Work()
			{
				bool hasNext = false;
				byte[] pack = null;
				if (IsConnected() && enumerator != null)
				{
					hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);
					if (hasNext)
					{
						pack = enumerator.Current;
					}
				}

				// The link is checked again after the await, because MoveNextAsync may take long
				// enough for the caller to drop.
				if(!IsConnected()) return;

				var msgRPCT = new MsgRPCT { marker = marker, method_hash = methodHash, code = (hasNext ? MsgRPCT.Code.enumerable_next_pack : MsgRPCT.Code.enumerable_finish), data = pack, AppOpName = msgRpct.AppOpName};
				var msgNext = new Router.Msg
				{
					type = (byte)Router.Msg.Type.rpcT,
					buf = MsgRPCT.SerializeToBytes(msgRPCT),
					dest_peer_id = (byte)from.PeerID
				};
				owner.Post(msgNext);
			}
			bool IsConnected() => owner.AppMaster.IsConnected && owner.IsConnected && from.IsConnected;
			Task.Run(Work);
		}

		/// <summary>
		/// Same two-phase scan as for plain requests. Disposing the registration stops later cancel
		/// posts. The Disconnected answer runs on the thread pool.
		/// </summary>
		private void onRequestClientTDisconnected(AppCommon app)
		{
			List<int> marks = null;
			lock (_requestTClientMap)
			{
				foreach (var obj in _requestTClientMap)
				{
					if (obj.Value.Target == app)
					{
						if (marks == null)
						{ marks = new List<int>(); }
						marks.Add(obj.Key);
					}
				}
			}

			if (marks != null)
			{
				foreach (var mark in marks)
				{
					try
					{
						RequestClientT req = null;
						lock (_requestTClientMap)
						{
							req = _requestTClientMap[mark];
							_requestTClientMap.Remove(mark);
							req.cancellationTokenRegistration.Dispose();
						}

						Task.Run(() => { req.OnResponse(Result.Disconnected, null); });
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Serving side: looks up the handler by hash, registers the request under
		/// method_hash&amp;peer&amp;marker, sets up progress and enumeration, and runs the service
		/// on the thread pool. When the service returns, its (Result, bytes) goes back as the
		/// answer; when it throws, the answer is Exception. Connection checks skip answers to an
		/// initiator that is gone.
		/// </summary>
		private void onRequestT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT, bool useProgress, bool useEnumerable = false)
		{
			if(!RequestServices.TryGetValue(msgRPCT.method_hash, out var serviceFunc))
			{
				if(owner.AppMaster.IsConnected && owner.IsConnected && from.IsConnected)
				{
					var msgRPCTanswer = new MsgRPCT { code = MsgRPCT.Code.answer, marker = msgRPCT.marker, result = (int)Result.NotFound };

					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpcT,
						buf = MsgRPCT.SerializeToBytes(msgRPCTanswer),
						dest_peer_id = (byte)msg.src_peer_id
					});
				}
				
				SLog.Write($"rpc.onRequestT: method '{msgRPCT.method_hash}' in context '{msgRPCT.AppOpName}' not found");
				return;
			}

			// An enumerable request gets an EnumerableRequest, whose stream pulls items from the
			// caller. Any other request gets a plain entry.
			RequestServiceT serviceT = useEnumerable
				? new EnumerableRequest(from, owner, msgRPCT.marker, msg.src_peer_id, msgRPCT.method_hash)
				: new RequestServiceT(from, msgRPCT.marker, msg.src_peer_id);

			var serviceTKey = requestServiceTKey(msg, msgRPCT);
			try
			{
				lock(_requestServiceTMap)
				{
					_requestServiceTMap.Add(serviceTKey, serviceT);
				}
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				if(owner.AppMaster.IsConnected && owner.IsConnected && from.IsConnected)
				{
					var msgRPCTanswer = new MsgRPCT { code = MsgRPCT.Code.answer, marker = msgRPCT.marker, result = (int)Result.Dublicate };
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpcT,
						buf = MsgRPCT.SerializeToBytes(msgRPCTanswer),
						dest_peer_id = msg.src_peer_id
					});
				}
				// Only the rejected entry's token source is disposed. The request already running
				// under this key is left alone.
				serviceT.cancellationTokenSource.Dispose();
				SLog.Write($"rpc.onRequestT: method '{msgRPCT.method_hash}' dublicate");
				return;
			}
			
			// Ends a pull in progress, removes the entry and disposes its token source. Cancel,
			// next-pack and finish messages for this key find nothing after this runs.
			void CloseTaskT()
			{
				lock (_requestServiceTMap)
				{
					if (_requestServiceTMap.TryGetValue(serviceTKey, out var serviceT))
					{
						switch (serviceT)
						{
							case EnumerableRequest enumerableRequest:
								enumerableRequest.Finish();
								break;
						}
						_requestServiceTMap.Remove(serviceTKey);
						serviceT.cancellationTokenSource.Dispose();
					}
				}
			}

			AppOp.IProgressReporter pr = null;
			if (useProgress)
			{
				// Each report becomes a progress message carrying a ProgressReporterCmd. The
				// caller's onProgressT deserialises it and passes it to its own reporter.
				void OnProgress(AppOp.ProgressReporterCmd cmd)
				{
					if (owner.AppMaster.IsConnected && owner.IsConnected && from.IsConnected)
					{
						var msgRPCTprogress = new MsgRPCT { code = MsgRPCT.Code.progress, marker = msgRPCT.marker };
						msgRPCTprogress.data = AppOp.ProgressReporterCmd.SerializeToBytes(cmd);
						owner.Post(new Router.Msg
						{
							type = (byte)Router.Msg.Type.rpcT,
							buf = MsgRPCT.SerializeToBytes(msgRPCTprogress),
							dest_peer_id = msg.src_peer_id
						});
					}
				}

				var progress_service = new RequestProgressServiceT(OnProgress);

				pr = progress_service.CreateReporter(null, 1f);
			}

			// The caller's AppOpName is carried into the service's context. Cancellation comes
			// from this entry's token source, which onCancelT and the disconnect scan trigger.
			var context = new AppOp.Context(msgRPCT.AppOpName);
			
			context.CancellationToken = serviceT.cancellationTokenSource.Token;

			// Null for plain requests. For enumerable requests it is the pull-based stream that
			// EnumerableRequest provides.
			var enumerable = serviceT.GetEnumerable();
			
			async Task Work()
			{
				try
				{
					var res = await serviceFunc(owner, from, context, pr, msgRPCT.data, enumerable).ConfigureAwait(false);
					
					// The entry is closed before the answer is posted, so nothing can reach it
					// once the caller has its result.
					CloseTaskT();

					if (!owner.AppMaster.IsConnected || !owner.IsConnected || !from.IsConnected)
						return;

					{
						var msgRPCTanswer = new MsgRPCT { code = MsgRPCT.Code.answer, marker = msgRPCT.marker };
						msgRPCTanswer.result = (int)res.Item1;
						msgRPCTanswer.data = res.Item2;
						owner.Post(new Router.Msg
						{
							type = (byte)Router.Msg.Type.rpcT,
							buf = MsgRPCT.SerializeToBytes(msgRPCTanswer),
							dest_peer_id = msg.src_peer_id
						});
					}
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
					
					CloseTaskT();
					
					if (!owner.AppMaster.IsConnected || !owner.IsConnected || !from.IsConnected)
						return;
					
					var msgRPCTanswer = new MsgRPCT { code = MsgRPCT.Code.answer, marker = msgRPCT.marker, result = (int)Result.Exception };
					owner.Post(new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpcT,
						buf = MsgRPCT.SerializeToBytes(msgRPCTanswer),
						dest_peer_id = msg.src_peer_id
					});
				}
			}

			Task.Run(Work);
		}

		/// <summary>
		/// Puts the pushed item into the request's channel, which wakes the pending read in
		/// GetEnumerable. Unknown keys and entries that are not enumerable are ignored.
		/// </summary>
		private void onNextPackT(AppCommon from, Router.Msg msg, MsgRPCT msgRpct)
		{
			var key = requestServiceTKey(msg, msgRpct);
			lock (_requestServiceTMap)
			{
				if (_requestServiceTMap.TryGetValue(key, out var serviceT) && serviceT is EnumerableRequest enumerableRequest)
				{
					enumerableRequest.MoveNext(msgRpct.data);
				}
			}
		}

		/// <summary>
		/// Cancels the enumeration token. The pending read in GetEnumerable then throws
		/// OperationCanceledException, which it catches, and its loop ends with no further item.
		/// </summary>
		private void onFinishT(AppCommon from, Router.Msg msg, MsgRPCT msgRpct)
		{
			var key = requestServiceTKey(msg, msgRpct);
			lock (_requestServiceTMap)
			{
				if (_requestServiceTMap.TryGetValue(key, out var serviceT) && serviceT is EnumerableRequest enumerableRequest)
				{
					enumerableRequest.Finish();
				}
			}
		}

		/// <summary>
		/// Only requests cancellation. The entry stays until the service returns, and CloseTaskT
		/// then removes it.
		/// </summary>
		private void onCancelT(AppCommon from, Router.Msg msg, MsgRPCT msgRPCT)
		{
			var key = requestServiceTKey(msg, msgRPCT);
			lock (_requestServiceTMap)
			{
				if (_requestServiceTMap.TryGetValue(key, out var serviceT))
				{
					serviceT.cancellationTokenSource.Cancel();
				}
			}
		}

		/// <summary>
		/// Only cancels the lost initiator's requests. Each service removes its own entry when it
		/// returns, and its answer is skipped because the initiator is disconnected.
		/// </summary>
		private void onRequestServiceTDisconnected(AppCommon app)
		{
			List<RequestServiceT> services = null;
			lock (_requestServiceTMap)
			{
				foreach (var obj in _requestServiceTMap)
				{
					if (obj.Value.initiator == app)
					{
						if (services == null)
						{ services = new List<RequestServiceT>(); }
						services.Add(obj.Value);
					}
				}
			}

			if (services != null)
			{
				foreach (var serviceT in services)
				{
					try
					{
						serviceT.cancellationTokenSource.Cancel();
					}
					catch (Exception e)
					{
						SLog.Write(e.ToString());
					}
				}
			}
		}

		/// <summary>
		/// For example, hash 42 from peer 3 with marker 7 gives "42&amp;3&amp;7". The caller's side
		/// builds the same key because it sends the same hash and marker.
		/// </summary>
		private static string requestServiceTKey(Router.Msg msg, MsgRPCT msgRPCT)
		{ return string.Format("{0}&{1}&{2}", msgRPCT.method_hash, msg.src_peer_id, msgRPCT.marker); }
		
		/// <summary>
		/// Calling-side record of a typed request: its target, the cancel registration, the
		/// optional progress reporter and, for enumerable calls, the enumerator and hash that
		/// onMoveNextT uses.
		/// </summary>
		class RequestClientT
		{
			private readonly Action<Result, byte[]> _Answer;
			
			public AppCommon Target { get; private set; }
			public CancellationTokenRegistration cancellationTokenRegistration { get; set; }
			public AppOp.IProgressReporter pr { get; private set; }

			public IAsyncEnumerator<byte[]> Enumerator;
			public ulong MethodHash;

			internal RequestClientT(AppCommon target, CancellationTokenRegistration cancellationTokenRegistration, AppOp.IProgressReporter pr, Action<Result, byte[]> answer)
			{
				Target = target;
				this.cancellationTokenRegistration = cancellationTokenRegistration;
				this.pr = pr;
				_Answer = answer;
			}

			public void OnResponse(Result status, byte[] data)
			{ _Answer(status, data); }
		}
		
		/// <summary>
		/// Connects the AppOp progress pipeline to the wire: each report the base class would show
		/// is turned into a ProgressReporterCmd and handed to the callback, which posts it.
		/// </summary>
		class RequestProgressServiceT : AppOp.ProgressMiddleBase
		{
			private event Action<AppOp.ProgressReporterCmd> OnProgressReporterCmd;

			protected override void GuiProgressReport(AppOp.IProgressPresenter progressGui, State report)
			{
				var cmd = report.ToCmd();
				OnProgressReporterCmd(cmd);
			}

			public RequestProgressServiceT(Action<AppOp.ProgressReporterCmd> OnProgressReporterCmd) : base(new EmptyPresenterGui(), false)
			{
				this.OnProgressReporterCmd = OnProgressReporterCmd;
			}

			/// <summary>
			/// Holds the values the base class writes to it and displays nothing.
			/// </summary>
			class EmptyPresenterGui : AppOp.IProgressPresenter
			{
				public string LocalizedOperationName { get; set; }
				public float Progress { get; set; }
				public string LocalizedInformation { get; set; }

				public void Dispose(){}
			}
		}

		/// <summary>
		/// What GetResult returns: the status from the wire, or a local one such as Disconnected,
		/// with the payload, which may be null.
		/// </summary>
		public class RpcResponse
		{
			public Result status;
			public byte[] data;
		}

		/// <summary>
		/// Serving-side record of a typed request. Its token source lives until CloseTaskT, or
		/// until a duplicate is rejected, and then it is disposed.
		/// </summary>
		class RequestServiceT
		{
			public readonly AppCommon initiator;
			public readonly int Marker;
			public readonly byte src_peer_id;
			public readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

			public RequestServiceT(AppCommon initiator, int marker, byte srcPeerId)
			{
				this.initiator = initiator;
				Marker = marker;
				src_peer_id = srcPeerId;
			}

			public virtual IAsyncEnumerable<byte[]> GetEnumerable() => null;
		}

		/// <summary>
		/// Pull protocol: each step posts enumerable_move_next to the caller and waits until
		/// onNextPackT delivers a pack or Finish ends the wait. One pull is outstanding at a time.
		/// </summary>
		class EnumerableRequest : RequestServiceT
		{
			private readonly Channel<byte[]> _channel = Channel.CreateUnbounded<byte[]>();
			public readonly CancellationTokenSource EnumerableCancellationSource = new CancellationTokenSource();
			public readonly ulong MethodHash;
			public AppCommon Owner { get; set; }

			public EnumerableRequest
			(
				AppCommon initiator,
				AppCommon owner,
				int marker,
				byte srcPeerId,
				ulong methodHash
			) : base(initiator, marker, srcPeerId)
			{
				MethodHash = methodHash;
				Owner = owner;
			}

			/// <summary>
			/// A lost link cancels its own token and ends the stream. A null pack, for example from
			/// a pushed null, is not yielded, and the loop posts another pull.
			/// </summary>
			public override async IAsyncEnumerable<byte[]> GetEnumerable()
			{
				CancellationToken cancellationToken = EnumerableCancellationSource.Token;

				while (!cancellationToken.IsCancellationRequested)
				{
					if (!Owner.AppMaster.IsConnected || !Owner.IsConnected || !initiator.IsConnected)
					{
						Log.Write("Connection lost, abort requesting new data pack");
						EnumerableCancellationSource.Cancel();
						yield break;
					}
					
					var req = new MsgRPCT{marker = Marker, code = MsgRPCT.Code.enumerable_move_next, method_hash = MethodHash};
					var msg = new Router.Msg
					{
						type = (byte)Router.Msg.Type.rpcT,
						buf = MsgRPCT.SerializeToBytes(req),
						dest_peer_id = src_peer_id
					};
					
					Owner.Post(msg);

					byte[] res = null;
					try
					{
						res = await _channel.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						Log.Write("Awaiting new enumerable data was cancelled");
					}

					if (res != null)
					{
						yield return res;
					}
				}
			}

			/// <summary>
			/// The channel is unbounded and never completed, so TryWrite accepts every pack,
			/// including ones that arrive when nobody is reading.
			/// </summary>
			public void MoveNext(byte[] msgRpctData)
			{
				_channel.Writer.TryWrite(msgRpctData);
			}

			/// <summary>
			/// Cancelling the token ends the stream at its next check or read. Calling it after the
			/// source has been disposed would throw ObjectDisposedException.
			/// </summary>
			public void Finish()
			{
				EnumerableCancellationSource.Cancel();
			}
		}
	}
}
