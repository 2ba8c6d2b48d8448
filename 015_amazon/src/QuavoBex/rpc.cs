/*
 * Carries remote calls over a Link channel whose id is a hash of the worker id, with incoming
 * calls dispatched by reflection to public methods of the local worker object. It supports three
 * call forms: one-way actions, requests with a single answer, and long tasks with progress,
 * cancellation and optional data/control pipes in both directions. Outgoing requests and tasks are
 * tracked by integer markers in requestMap and taskRequestMap until their answer arrives. Tasks
 * hosted here are tracked in taskMap under method name plus marker. Every map access is under
 * lock(this). When the link disconnects, pending outgoing calls are answered Disconnected and
 * hosted tasks are asked to cancel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using vim;
using ralveto;
using MsgRPC = DorviLin.MsgRPC;
using MsgProgress = DorviLin.MsgProgress;

#nullable enable

namespace QuavoBex
{
	public class RPC : Link.IListener
	{
		public bool IsConnected
		{
			get => link.IsConnected;
		}

		public class ProgressAsync : ProgressAsyncBase
		{
			/// <summary>
			/// Records the reported value before calling the listener. Exceptions thrown by the
			/// listener are logged and not passed on to whoever reported progress.
			/// </summary>
			protected override void doUpdate()
			{
				if(update == null)
					return;
				value_reported = value;
				try
				{
					update((ProgressAsyncInterface)this);
				}
				catch(Exception ex)
				{
					amazon.lib.Log.Write("{0}", ex.ToString());
				}
			}
			
			/// <summary>
			/// The message is attached for this one update only, then cleared so that later
			/// progress updates do not repeat it.
			/// </summary>
			public void post(string message) {
				this.message = message;
				doUpdate();
				this.message = null;
			}

			public ProgressAsync(Action<ProgressAsyncInterface>? update = null) : base(update, false)
			{
			}
		}
		
		/// <summary>
		/// Outgoing requests waiting for an answer, keyed by marker.
		/// </summary>
		private Dictionary<int, Request> requestMap = new Dictionary<int, Request>();
		/// <summary>
		/// Outgoing tasks, keyed by marker. Entries stay until the task answer arrives or the link
		/// disconnects.
		/// </summary>
		private Dictionary<int, TaskRequest> taskRequestMap = new Dictionary<int, TaskRequest>();
		/// <summary>
		/// Tasks running on the local worker at a peer's request, keyed by taskKey.
		/// </summary>
		private Dictionary<string, Task> taskMap = new Dictionary<string, Task>();

		private object worker;
		private Link link;
		private int id;
		public Action? OnConnectChanged;
		
		public RPC(string workerId, object worker, Link link)
		{
			// The same id registers this listener and tags every Post, so it selects the channel
			// for all traffic of this RPC.
			id = (int)Hash.Int(workerId, 0);
			this.worker = worker;
			this.link = link;
			
			link.AddListener(id, this);
		}

		/// <summary>
		/// One-way call: no marker and no map entry, so no reply is expected or matched.
		/// </summary>
		public void action(string method, byte[]? data)
		{
			MsgRPC msgRPC = new MsgRPC() {code = MsgRPC.Code.action, method = method, data = data};
			link.Post(id, MsgRPC.SerializeToBytes(msgRPC));
		}

		/// <summary>
		/// Only a public worker method named msgRPC.method that takes a single byte[] matches.
		/// Exceptions from Invoke reach OnLinkMessage, which logs them.
		/// </summary>
		private void onAction(MsgRPC msgRPC)
		{
			MethodInfo? methodInfo = null;
			methodInfo = worker.GetType().GetMethod(msgRPC.method, new Type[] { typeof(byte[]) });
			if(methodInfo != null)
			{
				methodInfo.Invoke(worker, new object?[] { msgRPC.data });
				return;
			}
			amazon.lib.Log.Write("P2P.rpc.onAction: method '{0}' not found", msgRPC.method);
		}
		
		/// <summary>
		/// Requests and tasks count separately, so one request and one task can share a marker
		/// number. Separate maps and message codes keep them apart.
		/// </summary>
		private int requestMarker = 0;
		private int taskRequestMarker = 0;

		/// <summary>
		/// Sent as a short in MsgRPC.result. Zero is success and the negative values are failures.
		/// </summary>
		public enum Result
		{
			Ok = 0,
			Disconnected = -1,
			NotFound = -2,
			Dublicate = -3,
			Exception = -4,
		}

		private class Request
		{
			public Action<Result, byte[]?> answer = null!;
		}

		public void request(string method, byte[]? data, Action<Result, byte[]?> answer)
		{
			// When the link is down the callback runs at once, on the caller's thread, and nothing
			// is sent.
			if(!link.IsConnected)
			{
				answer(Result.Disconnected, null);
				return;
			}
			int marker = 0;
			lock (this)
			{
				marker = requestMarker++;
			}
			MsgRPC msgRPC = new MsgRPC()
			{
				code = MsgRPC.Code.request,
				marker = marker,
				method = method,
				data = data,
			};
			Request request = new Request()
			{
				answer = answer,
			};
			// The entry is registered before Post so that an answer arriving quickly finds it.
			lock (this)
			{
				requestMap.Add(msgRPC.marker, request);
			}
			link.Post(id, MsgRPC.SerializeToBytes(msgRPC));
		}

		/// <summary>
		/// The worker method must take (byte[], Action&lt;byte[]&gt;). Calling the delegate, at
		/// once or later, posts an Ok answer with that data. A missing method gets a NotFound
		/// answer and a throwing method gets an Exception answer. GetMethod exceptions such as an
		/// ambiguous match are logged and treated as not found.
		/// </summary>
		private void onRequest(MsgRPC msgRPC)
		{
			Func<MsgRPC> makeMsgRPC = () => new MsgRPC
				{
					code = MsgRPC.Code.answer,
					marker = msgRPC.marker,
				};
			MethodInfo? methodInfo = null;
			try
			{
				methodInfo = worker.GetType().GetMethod(msgRPC.method, new Type[] { typeof(byte[]), typeof(Action<byte[]>) });
			}
			catch (Exception ex)
			{
				amazon.lib.Log.Write("{0}", ex.ToString());
			}
			if(methodInfo == null)
			{
				MsgRPC answer = makeMsgRPC();
				answer.result = (short)Result.NotFound;
				link.Post(id, MsgRPC.SerializeToBytes(answer));
				amazon.lib.Log.Write("P2P.rpc.onRequest: method '{0}' not found", msgRPC.method);
				return;
			}
			Action<byte[]> answerDelg = (byte[] data) =>
				{
					MsgRPC answer = makeMsgRPC();
					answer.data = data;
					answer.result = (short)Result.Ok;
					link.Post(id, MsgRPC.SerializeToBytes(answer));
				};
			try
			{
				methodInfo.Invoke(worker, new object[] { msgRPC.data, answerDelg });
			}
			catch (Exception ex)
			{
				amazon.lib.Log.Write("{0}", ex.ToString());
				MsgRPC answer = makeMsgRPC();
				answer.result = (short)Result.Exception;
				link.Post(id, MsgRPC.SerializeToBytes(answer));
			}
		}
		
		/// <summary>
		/// An answer with an unknown marker is dropped, for example one whose request was already
		/// failed by a disconnect. The callback runs outside the lock.
		/// </summary>
		private void onAnswer(MsgRPC msgRPC)
		{
			Request? request;
			lock (this)
			{
				if (!requestMap.TryGetValue(msgRPC.marker, out request))
					return;
				requestMap.Remove(msgRPC.marker);
			}
			request.answer((Result)msgRPC.result, msgRPC.data);
		}

		/// <summary>
		/// Markers are copied first because the dictionary cannot be changed while it is being
		/// enumerated. Each callback then runs outside the lock. A marker removed in between makes
		/// the indexer throw, and that is caught and logged.
		/// </summary>
		private void onRequestDisconnected()
		{
			List<int>? disconnectedRequestList = null;
			lock (this)
			{
				foreach(KeyValuePair<int, Request> pair in requestMap)
				{
					if(disconnectedRequestList == null)
						disconnectedRequestList = new List<int>();
					disconnectedRequestList.Add(pair.Key);
				}
			}
			if(disconnectedRequestList != null)
			{
				foreach(int marker in disconnectedRequestList)
				{
					try
					{
						Request? request = null;
						lock (this)
						{
							request = requestMap[marker];
							requestMap.Remove(marker);
						}
						request.answer(Result.Disconnected, null);
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Caller-side end of a piped task. task() fills rpc and marker, and Put returns false
		/// before that happens or after the task has been answered and removed.
		/// </summary>
		public class TaskPipeClient
		{
			public Action<byte[]?>? OnGet;
			public Action<byte[]?>? OnGetControl;

			public RPC? rpc;
			public int marker;
			
			public bool Put(byte[]? data)
			{
				return put(data, false);
			}

			public bool PutControl(byte[]? data)
			{
				return put(data, true);
			}

			private bool put(byte[]? data, bool control)
			{
				if(rpc == null)
					return false;
				TaskRequest? taskRequest = null;
				lock (this)
				{
					if(!rpc.taskRequestMap.TryGetValue(marker, out taskRequest))
						return false;
				}
				MsgRPC msg = new MsgRPC()
				{
					marker = marker,
					method = taskRequest.method,
					code = control ? MsgRPC.Code.task_control_pipe_to_host : MsgRPC.Code.task_data_pipe_to_host,
					data = data,
				};
				rpc.link.Post(rpc.id, MsgRPC.SerializeToBytes(msg));
				return true;
			}
		}
		
		private class TaskRequest
		{
			public Action<Result, byte[]?>? answer;
			public ProgressAsyncInterface? progress;
			public Action? progress_listener;
			public TaskPipeClient? pipeClient;
			public string? method;
		}

		/// <summary>
		/// With progress given, a cancel request on it posts task_cancel for this marker. With
		/// pipeClient given, the request is sent as task_request_pipe and the pipe is bound to this
		/// marker before sending.
		/// </summary>
		public void task(string method, byte[]? data, Action<Result, byte[]?> answer, ProgressAsyncInterface? progress, TaskPipeClient? pipeClient = null)
		{
			if(!link.IsConnected)
			{
				answer(Result.Disconnected, null);
				return;
			}
			int marker = 0;
			lock (this)
			{
				marker = taskRequestMarker++;
			}
			Func<MsgRPC> makeMsgRPC = () =>
				{
					MsgRPC msg = new MsgRPC
						{
							marker = marker,
							method = method,
						};
					return msg;
				};
			TaskRequest taskRequest = new TaskRequest()
			{
				answer = answer,
				progress = progress,
				pipeClient = pipeClient,
				method = method, 
			};
			if(progress != null)
			{
				taskRequest.progress_listener = () =>
					{
						MsgRPC msg = makeMsgRPC();
						msg.code = MsgRPC.Code.task_cancel;
						link.Post(id, MsgRPC.SerializeToBytes(msg));
					};
				progress.AddCancelRequestListener(taskRequest.progress_listener);
			}
			if(pipeClient != null)
			{
				pipeClient.rpc = this;
				pipeClient.marker = marker;
			}

			// Registered before the request is posted so that early progress, pipe data or answers
			// find the entry.
			lock (this)
			{
				taskRequestMap.Add(marker, taskRequest);
			}

			{
				MsgRPC msg = makeMsgRPC();
				msg.code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe;
				msg.data = data;
				link.Post(id, MsgRPC.SerializeToBytes(msg));
			}
		}

		private void onTaskAnswer(MsgRPC msgRPC)
		{
			TaskRequest? taskRequest;
			lock (this)
			{
				if(!taskRequestMap.TryGetValue(msgRPC.marker, out taskRequest))
					return;
				taskRequestMap.Remove(msgRPC.marker);
			}
			// The cancel listener is removed so a later cancel on the progress object posts
			// nothing for a finished task.
			if(taskRequest.progress_listener != null)
			{
				taskRequest.progress!.RemCancelRequestListener(taskRequest.progress_listener);
			}
			taskRequest!.answer!((Result)msgRPC.result, msgRPC.data);
		}

		/// <summary>
		/// Progress leaves the entry in the map. The remote operation, counts, value and info are
		/// copied onto the local progress object.
		/// </summary>
		private void onTaskProgress(MsgRPC msgRPC)
		{
			TaskRequest? taskRequest;
			lock (this)
			{
				if(!taskRequestMap.TryGetValue(msgRPC.marker, out taskRequest))
					return;
			}
			if(taskRequest.progress != null)
			{
				MsgProgress msgProgress = MsgProgress.Deserialize(msgRPC.data);
				taskRequest.progress.setOperation(msgProgress.operation, msgProgress.complete, msgProgress.total);
				taskRequest.progress.set(msgProgress.progress, msgProgress.info);
			}
		}

		private void onTaskPipeFromHost(MsgRPC msgRPC, bool control)
		{
			TaskRequest? taskRequest;
			lock (this)
			{
				if(!taskRequestMap.TryGetValue(msgRPC.marker, out taskRequest))
					return;
			}
			if(taskRequest.pipeClient == null)
				return;
			if(control)
			{
				if(taskRequest.pipeClient.OnGetControl != null)
					taskRequest.pipeClient.OnGetControl(msgRPC.data);
			}
			else
			{
				if(taskRequest.pipeClient.OnGet != null)
					taskRequest.pipeClient.OnGet(msgRPC.data);
			}
		}

		/// <summary>
		/// Host-side end of a piped task. It finds its task through task_key, so Put returns false
		/// once the task has answered or failed and left taskMap.
		/// </summary>
		public class TaskPipeHost
		{
			public Action<byte[]?>? OnGet;
			public Action<byte[]?>? OnGetControl;

			public RPC? rpc;
			public string? task_key;
			
			public bool Put(byte[]? data)
			{
				return put(data, false);
			}

			public bool PutControl(byte[]? data)
			{
				return put(data, true);
			}

			private bool put(byte[]? data, bool control)
			{
				if(rpc == null)
					return false;
				Task? task = null;
				lock (this)
				{
					if(!rpc.taskMap.TryGetValue(task_key!, out task))
						return false;
				}
				MsgRPC msg = new MsgRPC
				{
					code = control ? MsgRPC.Code.task_control_pipe_from_host : MsgRPC.Code.task_data_pipe_from_host,
					marker = task.marker,
					data = data,
				};
				rpc.link.Post(rpc.id, MsgRPC.SerializeToBytes(msg));
				return true;
			}
		}
		
		private class Task
		{
			public ProgressAsyncInterface? progress;
			public TaskPipeHost? pipeHost;
			public int marker;
		}
		
		/// <summary>
		/// Markers come from each caller's own counter, so the method name is added to the key. For
		/// example, method "sync" with marker 12 gives "sync12".
		/// </summary>
		private string taskKey(MsgRPC msgRPC)
		{
			return msgRPC.method + msgRPC.marker;
		}
		
		private void taskRemoveFromMap(MsgRPC msgRPC)
		{
			string key = taskKey(msgRPC);
			Task? task = null;
			lock (this)
			{
				if (taskMap.TryGetValue(key, out task))
				{
					taskMap.Remove(key);
				}
			}
		}

		/// <summary>
		/// The worker method must take (byte[], Action&lt;byte[]&gt;, ProgressAsyncInterface), plus
		/// a TaskPipeHost when asPipe is set. Each progress report by the worker is posted back as
		/// task_progress carrying a serialized MsgProgress.
		/// </summary>
		private void onTaskRequest(MsgRPC msgRPC, bool asPipe)
		{
			Func<MsgRPC> makeMsgRPC = () =>
			{
				MsgRPC msg = new MsgRPC
				{
					code = MsgRPC.Code.task_answer,
					marker = msgRPC.marker,
				};
				return msg;
			};
			MethodInfo? methodInfo = null;
			try
			{
				if(asPipe)
					methodInfo = worker.GetType().GetMethod(msgRPC.method, new Type[] {typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface), typeof(TaskPipeHost)});
				else
					methodInfo = worker.GetType().GetMethod(msgRPC.method, new Type[] {typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface)});
			}
			catch (Exception ex)
			{
				amazon.lib.Log.Write("{0}", ex.ToString());
			}
			if(methodInfo == null)
			{
				MsgRPC answer = makeMsgRPC();
				answer.result = (short)Result.NotFound;
				link.Post(id, MsgRPC.SerializeToBytes(answer));
				amazon.lib.Log.Write("P2P.rpc.onTask: method '{0}' not found", msgRPC.method);
				return;
			}
			TaskPipeHost? taskPipeHost = null;
			if(asPipe)
			{
				taskPipeHost = new TaskPipeHost { rpc = this, task_key = taskKey(msgRPC) };
			}
			Task task = new Task
			{
				progress = new ProgressAsync((ProgressAsyncInterface pr) =>
					{
						MsgRPC msg = makeMsgRPC();
						msg.code = MsgRPC.Code.task_progress;
						string? info;
						float progress = pr.Get(out info);
						MsgProgress msgProgress = new MsgProgress() { progress = progress, info = info };
						msgProgress.operation = pr.GetOperation(out long complete, out long total);
						msgProgress.complete = complete;
						msgProgress.total = total;
						msg.data = MsgProgress.SerializeToBytes(msgProgress);
						link.Post(id, MsgRPC.SerializeToBytes(msg));
					}),
				pipeHost = taskPipeHost,
				marker = msgRPC.marker,
			};
			try
			{
				// Dictionary.Add throws when the key already exists. That is answered as
				// Dublicate, and the existing task is not touched.
				lock (this)
				{
					taskMap.Add(taskKey(msgRPC), task);
				}
			}
			catch (Exception ex)
			{
				amazon.lib.Log.Write("{0}", ex.ToString());
				MsgRPC answer = makeMsgRPC();
				answer.result = (short)Result.Dublicate;
				link.Post(id, MsgRPC.SerializeToBytes(answer));
				return;
			}

			Action<byte[]> answerDelg = (byte[] data) =>
				{
					// The task leaves the map before its answer is sent, so cancels or pipe data
					// that arrive later find nothing.
					taskRemoveFromMap(msgRPC);
					MsgRPC answer = makeMsgRPC();
					answer.data = data;
					answer.result = (short)Result.Ok;
					link.Post(id, MsgRPC.SerializeToBytes(answer));
				};
			try
			{
				if(asPipe)
					methodInfo.Invoke(worker, new object[] { msgRPC.data, answerDelg, task.progress, taskPipeHost! });
				else
					methodInfo.Invoke(worker, new object[] { msgRPC.data, answerDelg, task.progress });
			}
			catch (Exception ex)
			{
				// A worker method that throws while starting is removed and answered with
				// Exception.
				amazon.lib.Log.Write("{0}", ex.ToString());
				taskRemoveFromMap(msgRPC);
				MsgRPC answer = makeMsgRPC();
				answer.result = (short)Result.Exception;
				link.Post(id, MsgRPC.SerializeToBytes(answer));
			}
		}

		/// <summary>
		/// Only signals the local progress object. Stopping the work is up to the worker, which
		/// must still answer through its delegate.
		/// </summary>
		private void onTaskCancel(MsgRPC msgRPC)
		{
			string key = taskKey(msgRPC);
			Task? task = null;
			lock (this)
			{
				if (taskMap.TryGetValue(key, out task))
				{
					task.progress!.CancelRequest();
				}
			}
		}
		

		private void onTaskPipeToHost(MsgRPC msgRPC, bool control)
		{
			string key = taskKey(msgRPC);
			Task? task = null;
			lock (this)
			{
				if(!taskMap.TryGetValue(key, out task))
					return;
			}
			if(task.pipeHost == null)
				return;
			if(control)
			{
				if(task.pipeHost.OnGetControl != null)
					task.pipeHost.OnGetControl(msgRPC.data);
			}
			else
			{
				if(task.pipeHost.OnGet != null)
					task.pipeHost.OnGet(msgRPC.data);
			}
		}
		
		/// <summary>
		/// Two phases, each copying keys under the lock first. Outgoing tasks are answered
		/// Disconnected after their cancel listeners are removed. Hosted tasks are removed and
		/// asked to cancel, since the answer can no longer reach the caller.
		/// </summary>
		private void onTaskDisconnected()
		{
			List<int>? disconnectedRequestList = null;
			lock (this)
			{
				foreach(KeyValuePair<int, TaskRequest> pair in taskRequestMap)
				{
					if(disconnectedRequestList == null)
						disconnectedRequestList = new List<int>();
					disconnectedRequestList.Add(pair.Key);
				}
			}
			if(disconnectedRequestList != null)
			{
				foreach(int marker in disconnectedRequestList)
				{
					try
					{
						TaskRequest? request = null;
						lock (this)
						{
							request = taskRequestMap[marker];
							taskRequestMap.Remove(marker);
						}
						if (request.progress_listener != null)
							request.progress!.RemCancelRequestListener(request.progress_listener);
						request.answer!(Result.Disconnected, null);
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}
			}
			
			List<string>? taskCancelList = null;
			lock (this)
			{
				foreach(KeyValuePair<string, Task> pair in taskMap)
				{
					if(taskCancelList == null)
						taskCancelList = new List<string>();
					taskCancelList.Add(pair.Key);
				}
			}
			if(taskCancelList != null)
			{
				foreach(string key in taskCancelList)
				{
					try
					{
						Task? task = null;
						lock (this)
						{
							task = taskMap[key];
							taskMap.Remove(key);
						}
						task.progress!.CancelRequest();
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}
			}
		}

		private void onInputMsgRPC(MsgRPC msgRPC)
		{
			// Codes not listed here are ignored.
			switch (msgRPC.code)
			{
				case MsgRPC.Code.action:
					onAction(msgRPC);
					break;
				
				case MsgRPC.Code.request:
					onRequest(msgRPC);
					break;
				
				case MsgRPC.Code.answer:
					onAnswer(msgRPC);
					break;
				
				case MsgRPC.Code.task_request:
					onTaskRequest(msgRPC, false);
					break;

				case MsgRPC.Code.task_cancel:
					onTaskCancel(msgRPC);
					break;
				
				case MsgRPC.Code.task_answer:
					onTaskAnswer(msgRPC);
					break;
				
				case MsgRPC.Code.task_progress:
					onTaskProgress(msgRPC);
					break;
				
				case MsgRPC.Code.task_request_pipe:
					onTaskRequest(msgRPC, true);
					break;
				
				case MsgRPC.Code.task_data_pipe_from_host:
					onTaskPipeFromHost(msgRPC, false);
					break;
				
				case MsgRPC.Code.task_control_pipe_from_host:
					onTaskPipeFromHost(msgRPC, true);
					break;
				
				case MsgRPC.Code.task_data_pipe_to_host:
					onTaskPipeToHost(msgRPC, false);
					break;
				
				case MsgRPC.Code.task_control_pipe_to_host:
					onTaskPipeToHost(msgRPC, true);
					break;
			}
		}

		/// <summary>
		/// Exceptions from deserializing or handling a message are logged here and do not reach the
		/// Link.
		/// </summary>
		public void OnLinkMessage(byte[] msg)
		{
			try
			{
				MsgRPC msgRPC = MsgRPC.Deserialize(msg);
				onInputMsgRPC(msgRPC);
			}
			catch (Exception ex)
			{
				amazon.lib.Log.Write("{0}", ex.ToString());
			}
		}

		public void OnLinkConnected()
		{
			if(OnConnectChanged != null)
			{
				try
				{
					OnConnectChanged();
				}
				catch (Exception ex)
				{
					amazon.lib.Log.Write("{0}", ex.ToString());
				}
			}
		}

		public void OnLinkDisconnected()
		{
			// Pending calls are failed before OnConnectChanged runs, so handlers already see the
			// maps cleared.
			onRequestDisconnected();
			onTaskDisconnected();

			if(OnConnectChanged != null)
			{
				try
				{
					OnConnectChanged();
				}
				catch (Exception ex)
				{
					amazon.lib.Log.Write("{0}", ex.ToString());
				}
			}
		}
	}
}
