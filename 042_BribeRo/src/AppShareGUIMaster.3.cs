/*
 * Relays requests from other apps over RPC to network calls, opens a project in a viewer from a
 * deep link, and holds shared export helpers. The WebSocket task opens a socket and pumps data
 * both ways through a task pipe, sending log, connect and close events as control messages. The
 * two web-request handlers copy the request fields into a wrapper, run it asynchronously and send
 * the serialized result back through answer. ViewerBrowserProtocolManager moves from
 * Noninitialized to Activated to Finished; on Finished it releases its mutex and calls
 * App.OpAppExit with its ExitCode. ExportBase checks that the CAD app is ready, repairs or drops
 * stale CAD project links, sorts update errors into retry flags and derives export rights.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;

using amazon.lib;
using static amazon.lib.RevisionControl;
using amazon.lib.WebSocketWrap;

using PellaTia;

using Scheduler.Library;
using static DorviLin.RPC;

using SharedGui.CustomControls;

using vim;
using ralveto;
using ralveto.db;
using Scheduler.Library.Wrappers;
using MessageBox = System.Windows.MessageBox;
using Result = amazon.lib.Result;
using ResultExt = BribeRo.App.ResultExt;


namespace BribeRo
{
public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
{
	/// <summary>
	/// The RPC is answered, with null, when the socket closes or when setup throws; until then data
	/// moves only through taskPipeHost.
	/// </summary>
	public void rpcTaskUploaderWebSocket(DorviLin.AppCommon from, byte[] _data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress, DorviLin.RPC.TaskPipeHost taskPipeHost)
	{
		// Declared outside the try so every handler captures the same variable; once OnClose sets
		// it to null, all later handler bodies do nothing.
		IWebSocketWrap socket = null;
		try
		{
			DorviLin.MsgWebSocket data = DorviLin.MsgWebSocket.Deserialize(_data);
			// The Net45 wrapper is tried first; if its constructor throws, the WebSocketSharp
			// wrapper is used instead, and proxy settings are applied only on that path.
			try
			{
				socket = new WebSocketWrapNet45(data.url);
			}
			catch
			{
				socket = new WebSocketWrapSharp(data.url);
				(socket.InternalImpl as WebSocketSharp.WebSocket).SetProxy(data.proxy_url, data.proxy_login, data.proxy_pwd);
			}

			// Socket log lines go back as control messages with code Log, not as data.
			socket.LogOutput += (log_msg) =>
			{
				if (socket != null)
				{
					DorviLin.MsgWebSocket msg = new()
					{
						code = DorviLin.MsgWebSocket.Code.Log,
						log_msg = log_msg,
					};
					taskPipeHost.PutControl(DorviLin.MsgWebSocket.SerializeToBytes(msg));
				}
			};
			socket.LogLevel = (WebSocketWrapLogLevel)data.log_level;
			// The TimeSpan(long) constructor counts ticks of 100 ns, so a wait_time of 10,000,000
			// is one second.
			socket.WaitTime = new TimeSpan((long)data.wait_time);

			// Outgoing data is queued on the main thread, and the null check runs when the action
			// runs, so data queued after close is dropped.
			taskPipeHost.OnGet += (data) =>
			{
				vim.MainThreadActions.Add(() =>
				{
					if (socket != null)
					{
						socket.Send(data);
					}
				});
			};

			socket.OnMessage += (data) =>
			{
				if (socket != null)
				{
					taskPipeHost.Put(data);
				}
			};

			socket.OnOpen += () =>
			{
				if (socket != null)
				{
					DorviLin.MsgWebSocket msg = new()
					{
						code = DorviLin.MsgWebSocket.Code.Connect,
					};
					taskPipeHost.PutControl(DorviLin.MsgWebSocket.SerializeToBytes(msg));
				}
			};

			// Only a Close control message acts, and only while the socket is CONNECTING or OPEN;
			// the message is deserialized only when the socket is still set.
			taskPipeHost.OnGetControl += delegate (byte[] data)
			{
				MainThreadActions.Add(delegate
				{
					if (socket != null && DorviLin.MsgWebSocket.Deserialize(data).code == DorviLin.MsgWebSocket.Code.Close &&
						(socket.ReadyState == WebSocketWrapState.CONNECTING ||
						socket.ReadyState == WebSocketWrapState.OPEN))
					{
						socket.Close();
					}
				});
			};

			// Reports Close over the pipe, clears the socket and then ends the RPC; the null check
			// keeps answer from running twice if OnClose fires again.
			socket.OnClose += () =>
			{
				if (socket != null)
				{
					DorviLin.MsgWebSocket msg = new()
					{
						code = DorviLin.MsgWebSocket.Code.Close,
					};
					taskPipeHost.PutControl(DorviLin.MsgWebSocket.SerializeToBytes(msg));
					socket = null;
					answer(null);
				}
			};

			// Returns before connecting; the outcome arrives through OnOpen or OnClose.
			socket.ConnectAsync();
		}
		catch (Exception ex)
		{
			// Any failure in deserializing or setup is logged, sent to the caller as a Log control
			// message, and then ends the RPC with a null answer.
			socket = null;
			DorviLin.SLog.Write(ex.ToString());

			{
				DorviLin.MsgWebSocket msg = new()
				{
					code = DorviLin.MsgWebSocket.Code.Log,
					log_msg = ex.ToString(),
				};
				taskPipeHost.PutControl(DorviLin.MsgWebSocket.SerializeToBytes(msg));
			}
			answer(null);
		}
	}

	/// <summary>
	/// Copies six request fields into a simple wrapper; the reply carries only the response data
	/// and the exception message, serialized when the request completes.
	/// </summary>
	public void rpcRequestUploaderWebRequestSimple(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
	{
		DorviLin.MsgWebRequestSimple data_wr = DorviLin.MsgWebRequestSimple.Deserialize(data);

		ralveto.IWebRequestSimpleWrap ask_req = ralveto.WebRequestSimpleFactory.New();
		ask_req.Url = data_wr.Url;
		ask_req.KeepAlive = data_wr.KeepAlive;
		ask_req.Timeout = data_wr.Timeout;
		ask_req.UserAgent = data_wr.UserAgent;
		ask_req.ContentType = data_wr.ContentType;
		ask_req.ContentData = data_wr.ContentData;

		ask_req.RequestAsync((req)=>
		{
			DorviLin.MsgWebRequestSimple msg = new()
			{
				ResponceData = req.ResponceData,
				ExceptionMessage = req.ExceptionMessage,
			};
			answer(DorviLin.MsgWebRequestSimple.SerializeToBytes(msg));
		});
	}

	public void rpcTaskUploaderWebRequest(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
	{
		DorviLin.MsgWebRequest data_wr = DorviLin.MsgWebRequest.Deserialize(data);

		amazon.lib.IWebRequestWrap ask_req = amazon.lib.WebRequestWrapFactory.New(data_wr.Url);
		ask_req.ContentString = data_wr.ContentString;
		ask_req.ContentType = data_wr.ContentType;
		ask_req.ContentFilePath = data_wr.ContentFilePath;
		// A Timeout of zero or less leaves the wrapper's own timeout in place.
		if (data_wr.Timeout > 0)
		{
			ask_req.Timeout = data_wr.Timeout;
		}
		ask_req.UserAgent = data_wr.UserAgent;
		ask_req.Progress = progress;
		ask_req.ResponseFilePath = data_wr.ResponseFilePath;
		ask_req.CertificateFilePath = data_wr.CertificateFilePath;
		// NameValueCollection.Add joins values that share a name under one key instead of
		// replacing them.
		if (data_wr.Metadata != null)
		{
			ask_req.Metadata = new NameValueCollection();
			foreach (DorviLin.MsgNameValue pair in data_wr.Metadata)
			{
				ask_req.Metadata.Add(pair.name, pair.value);
			}
		}
		// The option flags are converted through int, so both enums must use the same numeric
		// values.
		ask_req.Options = (amazon.lib.WebRequestWrapOptionsEnum)((int)data_wr.Options);

		// An empty collection is set before the request so the callback can read any response
		// headers the wrapper fills in.
		ask_req.ResponseMetadata = new NameValueCollection();

		if (data_wr.ContentData != null && data_wr.ContentData.Count > 0)
		{
			ask_req.ContentData = new();
			foreach (DorviLin.MsgMultipartFormDataItem msg in data_wr.ContentData)
			{
				var amazon_item = new amazon.lib.Web.MultipartFormDataItem()
				{
					name = msg.name,
					filename = msg.filename,
					content_type = msg.content_type,
					content_file_path = msg.content_file_path,
				};
				if (msg.content != null)
				{
					// The stream wraps the sent bytes without copying and is read-only (writable
					// is false); it is rewound to the start before upload.
					amazon_item.content = new MemoryStream(msg.content, 0, msg.content.Length, false);
					amazon_item.content.Position = 0;
				}
				ask_req.ContentData.Add(amazon_item);
			}

		}

		// When asked for, the response body is collected in memory and returned as a byte array
		// instead of only through Response.
		if (data_wr.asResponseStream)
		{
			ask_req.ResponseStream = new MemoryStream();
		}

		ask_req.RequestAsync(delegate (amazon.lib.IWebRequestWrap ask_req)
		{
			DorviLin.MsgWebRequest msg = new()
			{
				ResponseStatusCode = (int)ask_req.ResponseStatusCode,
				ResponseType = ask_req.ResponseType,
				Response = ask_req.Response,
				Error = (int)ask_req.Error,
				ErrorMessage = ask_req.ErrorMessage,
				ErrorInfo = ask_req.ErrorInfo,
			};
			if (ask_req.ResponseStream != null)
			{
				// Sized to the whole stream, rewound and read with one Read call into the reply
				// array.
				msg.ResponseStream = new byte[ask_req.ResponseStream.Length];
				ask_req.ResponseStream.Position = 0;
				ask_req.ResponseStream.Read(msg.ResponseStream, 0, msg.ResponseStream.Length);
			}
			// Headers are copied by index; NameValueCollection.Get(int) returns every value under
			// a key as one comma-joined string.
			if (ask_req.ResponseMetadata != null && ask_req.ResponseMetadata.Count > 0)
			{
				var cnt = ask_req.ResponseMetadata.Count;
				msg.ResponseMetadata = new(cnt);
				for (var i = 0; i < cnt; ++i)
				{
					msg.ResponseMetadata.Add
					(
						new()
						{
							name = ask_req.ResponseMetadata.GetKey(i),
							value = ask_req.ResponseMetadata.Get(i),
						}
					);
				}
			}
			answer(DorviLin.MsgWebRequest.SerializeToBytes(msg));
		});
	}

	private class ViewerBrowserProtocolManager : IDisposable
	{
		/// <summary>
		/// Setting State to Finished triggers Dispose, which ends the process, so Finished is
		/// terminal.
		/// </summary>
		public enum StateEnum
		{
			Noninitialized = -1,
			Activated = 0,
			Finished = 1,
		}

		public int ExitCode
		{
			get; private set;
		}

		public StateEnum State
		{
			get
			{
				return _state;
			}

			// Setting the current value again does nothing, so Activate and Dispose each run only
			// on a real change of state.
			private set
			{
				if (_state == value)
				{
					return;
				}

				_state = value;

				switch (_state)
				{
				case StateEnum.Activated:
					Activate();
					break;

				case StateEnum.Finished:
					Dispose();
					break;
				}
			}
		}

		private readonly string url;
		private readonly string bucketName;
		private readonly SplashScreen splashScreen;
		/// <summary>
		/// Released and disposed in Dispose, so this object takes charge of the mutex passed in.
		/// </summary>
		private readonly Mutex mutex;
		/// <summary>
		/// Filled by RevisionControl.OnProjectsListAdded events; lists from repeated events are
		/// appended, not replaced.
		/// </summary>
		private readonly List<ProjectItem> projectItems = new List<ProjectItem>();

		private StateEnum _state = StateEnum.Noninitialized;

		public ViewerBrowserProtocolManager(string url, string bucketName, Mutex mutex, SplashScreen splashScreen)
		{
			this.url = url;
			this.bucketName = bucketName;
			this.mutex = mutex;
			this.splashScreen = splashScreen;

			RevisionControl.OnProjectsListAdded += ProjectsListAddedHandler;
			// Stays -1 unless the deep link is handled successfully.
			ExitCode = -1;
			App.ShareGUI.active = true;
		}

		/// <summary>
		/// When not logged in, it launches the viewer without a project and then finishes; IsLogin
		/// is read again after the await to pick the next state.
		/// </summary>
		public async void Start()
		{
			if (!UserInfo.IsLogin)
			{
				Log.Write("user isn't logged in");
				await ViewerHelper.LaunchViewerWithoutProjectAsync(DorviLin.ServiceClient.Singleton.appMaster);
			}

			State = UserInfo.IsLogin ? StateEnum.Activated : StateEnum.Finished;
		}

		/// <summary>
		/// Runs when State becomes Finished: it unsubscribes, frees the mutex, closes the splash
		/// screen and passes ExitCode to App.OpAppExit.
		/// </summary>
		public void Dispose()
		{
			RevisionControl.OnProjectsListAdded -= ProjectsListAddedHandler;

			mutex.ReleaseMutex();
			mutex.Dispose();

			splashScreen.Close(TimeSpan.MinValue);
			App.ShareGUI.active = false;
			App.OpAppExit(ExitCode);
		}

		private ProjectReference FindProjectReference(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}

			// Matches the first loaded project whose BucketName equals id, ignoring case; an empty
			// id always gives null.
			return projectItems.Find(i => string.Equals(i.Reference.BucketName, id, StringComparison.InvariantCultureIgnoreCase))?.Reference;
		}

		private void Activate()
		{
			App.ShareGUI.active = true;

			{//если проект уже открыт то нужна только активация
				// A viewer that already shows this bucket gets the deep link directly, with no
				// project-list load or new launch.
				var appViewer = DorviLin.ServiceClient.Singleton.FindApp<DorviLin.AppViewerMirrorClient>(app => app.projectRef?.bucketName == bucketName);
				if (appViewer != null)
				{
					ViewWasFoundHandler(ResultInfo.Ok, appViewer);
					return;
				}
			}

			//поиск проекта
			RevisionControl.OnProjectsListLoadEnded += OnGetProjectsWokerIsEnded;
			// The list loads on a thread pool thread; OnGetProjectsWokerIsEnded runs when
			// RevisionControl raises OnProjectsListLoadEnded.
			Task.Run(() => RevisionControl.LoadProjectsListAsync());
		}


		private void OnGetProjectsWokerIsEnded()
		{
			var projectReference = FindProjectReference(bucketName);
			// An unknown bucket shows an error and finishes, which exits the app with ExitCode -1.
			if (projectReference == null)
			{
				var headerMsg = string.Format(Resources.Deeplink_CantOpenProject_Header, bucketName);

				splashScreen.Close(TimeSpan.MinValue);
				ModalDialog.ShowError(headerMsg, Resources.Deeplink_ProjectNotFound_Message);

				State = StateEnum.Finished;
				return;
			}

			var startupParams = "afterLoadingSceneMode=3";

			App.ShareGUI.launchViewer(projectReference, startupParams, ViewWasFoundHandler);
		}

		/// <summary>
		/// Called directly by Activate for a running viewer, or as the launchViewer callback for a
		/// new one.
		/// </summary>
		private void ViewWasFoundHandler(ResultInfo resInfo, DorviLin.AppViewerMirrorClient viewer)
		{
			splashScreen.Close(TimeSpan.MinValue);

			if (!resInfo.IsOk)
			{
				State = StateEnum.Finished;
				MessageBox.Show("Can't launch Evvirel", "Evvirel");
				return;
			}

			// Delay given to MainThreadActions.Add before each readiness check.
			const float waitForActivation = 0.3f;

			// A disconnected viewer ends with ExitCode -1; a connected viewer without a project
			// re-queues this check after the delay, with no retry count; otherwise the URL is sent
			// as a deep link.
			void CheckViewerReady()
			{
				if (!viewer.IsConnected)
				{
					ExitCode = -1;
					State = StateEnum.Finished;
					return;
				}

				//В некоторых случаях, несмотря на то что IsConnected == true, viewer ещё не готов.
				//Поэтому, если проект не загружен, то проверим ещё раз после ожидания 
				if (viewer.projectRef == null)
				{
					MainThreadActions.Add(waitForActivation, CheckViewerReady);
					return;
				}

				byte[] dataArg = DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = url, });
				viewer.rpc.request("rpcRequestHandleDeepLink", dataArg,
					 (res, data) =>
					 {
						 MainThreadActions.Add(() =>
						 {
							 // An RPC failure is only logged; ExitCode keeps its earlier value and
							 // the manager still finishes below.
							 if (res != DorviLin.RPC.Result.Ok)
							 {
								 DorviLin.SLog.Write("rpcRequestHandleDeepLink" + " rpc.error " + res.ToString() + " -  ignore");
							 }
							 else
							 {
								 DorviLin.MsgArg arg = DorviLin.MsgArg.Deserialize(data);
								 // The reply carries the result code in asInt and optional detail
								 // text in asString.
								 ResultInfo resSub = new ResultInfo((Result)arg.asInt.val, arg.asString);
								 if (resSub.IsOk)
								 {
									 ExitCode = 1;
								 }
								 else
								 {
									 // The viewer's detail text is preferred; when it is empty,
									 // the outer launch result is shown instead.
									 var userMsg = !string.IsNullOrEmpty(resSub.info) ? resSub.info : resInfo.ToString();
									 DorviLin.SLog.Write("rpcRequestHandleDeepLink" + " error " + resSub.ToString() + ", user msg: " + userMsg);
									 MessageBox.Show(userMsg, "Evvirel");
								 }
							 }

							 State = StateEnum.Finished;
						 });
					 });

			   // Runs right after the request is sent, without waiting for the reply.
			   DorviLin.AppCommon.Windows_SetForegroundWindow(viewer.hwnd);
			}

			MainThreadActions.Add(waitForActivation, CheckViewerReady);
		}

		private void ProjectsListAddedHandler(List<ProjectItem> lst)
		{
			projectItems.AddRange(lst);
		}
	}

	internal abstract partial class ExportBase
	{
		protected readonly AppShareGUIMaster THIS;
		protected DorviLin.AppCadMirrorClient appCad = null;
		protected ExportType exportType;

		/// <summary>
		/// Stays null until something assigns it.
		/// </summary>
		protected Vector3d? FarSceneOffset = null;

		public virtual void freeResources(bool keepBranch)
		{ 
		}

		/// <summary>
		/// Waits for the background export to stop after a disconnect, then logs its result and
		/// whether the user stopped it.
		/// </summary>
		private async void onAppDisconnected(DorviLin.AppClient app)
		{
			ResultExt resExt = await stoppingBackgroundTask();
			DorviLin.SLog.Write(app.config.appname + " was disconnect, export result :" + resExt.resInfo.ToString() + "  user stop :" + resExt.userStop.ToString());
		}

		/// <summary>
		/// Maps each export type to a log key; for example, Night gives "gui_night", and any type
		/// not listed gives "gui".
		/// </summary>
		internal static string GetLogKey(ExportType exportType)
		{
			switch (exportType)
			{
			case ExportType.Export:            return "gui_export";
			case ExportType.Link:              return "gui_link";
			case ExportType.Markers:           return "gui_markers";
			case ExportType.Clashes:           return "gui_clashes";
			case ExportType.Night:             return "gui_night";
			case ExportType.MultiImport:       return "gui_multi_import";
			case ExportType.MultiScheduler:    return "gui_multi_scheduler";
			default:                           return "gui";
			}
		}

		///необходимо вызвать из не главного потока
		protected App.ResultExt InitializeServiceGUI(ExportType type, string windowTitle = null)
		{
			// active and HostStartup are set before the checks and stay set when a check fails.
			// MultiImport and MultiScheduler skip the CAD checks; other types need a connected
			// appCad with an active document. Success returns default(App.ResultExt) after the
			// markers window is shown.
			exportType = type;

			THIS.active = true;

			string log_key = GetLogKey(exportType);
			App.THIS.HostStartup(log_key);

			if (exportType != ExportType.MultiImport && exportType != ExportType.MultiScheduler)
			{
				if (appCad == null)
				{
					DorviLin.SLog.Write("Export.InitializeServiceGUI: appCad is null");
					return new App.ResultExt(new ResultInfo(Result.UnexpectedError, "AppCad is null"));
				}

				if (!appCad.isConnected)
				{
					DorviLin.SLog.Write("Export.InitializeServiceGUI: appCad is not connected");
					return new App.ResultExt(new ResultInfo(Result.UnexpectedError, "AppCad is not connected"));
				}

				if (string.IsNullOrEmpty(appCad.documentActive))
				{
					DorviLin.SLog.Write("Export.InitializeServiceGUI: appCad doesn't have active document");
					return new App.ResultExt(new ResultInfo(Result.UnexpectedError, "AppCad doesn't have active document"));
				}

				if (!HostApp.IsImportPlugin(DorviLin.Converters.HostAppId(appCad.config.type)))
				{
					// Only hosts that are not import plugins stop the export when the app
					// disconnects.
					THIS.ActionOnDisconnected += onAppDisconnected;
				}
				DorviLin.SLog.Write("---------------------------------------------------------------");
				DorviLin.SLog.Write($"Export from {appCad.config.type}, type {type} (custom_id: {appCad.config.custom_id})");
				DorviLin.SLog.Write("---------------------------------------------------------------");
			}
			else
			{
				DorviLin.SLog.Write($"{exportType} is initiated");
			}

			THIS.showMarkersWindow(windowTitle);

			return default;
		}

		//Если результат положительный то текущий проект был перезаписан и нужно перегнирировать все маркера и модели
		protected Task<ResultRestoreLogin> RestoreLogin(CancellationToken cancellationToken)
		{
			// Whichever happens first, cancellation (UserCancel) or the online-state callback
			// (default result), completes the task; TrySetResult makes the later one do nothing.
			TaskCompletionSource<ResultRestoreLogin> tcs = new();

			cancellationToken.Register(() => tcs.TrySetResult(new ResultRestoreLogin { resExt = App.ResultExt.UserCancel }));

			THIS.webShareOnlineRequestState(() => { tcs.TrySetResult(default); });

			return tcs.Task;
		}

		//Отдаём текущий проект ассоциированный с текущим документом
		protected ProjectLink getProjectLink()
		{
			// The link's cad_id is synced first, then missing folderName or bucketName values are
			// filled in; a link found to be unavailable is deleted and null is returned.
			ProjectLink link = THIS.findCadLink(appCad.config.custom_id, appCad.documentActive);
			if (link != null)
			{
				if (!string.Equals(link.cad_id, appCad.config.custom_id))
				{
					link.cad_id = appCad.config.custom_id;
					THIS.updateCadLink(link, out _, out _);
				}

				//если по ссылке не найден связный проект, то обновим данные, сэкономим немного времени на будущее
				//Также деинициализируем ссылку если файл этой ссылки не найден
				bool available = true;
				try
				{
					{//в случаях создания ссылки двумя переходами назад-вперёд, у нас может получиться ссылка несодержащая folderName или bucketName, 
					 //получим их если нету или обнулим ссылку если проект больше недоступен

						string projectPath = null;
						// For example, a link with no folderName and bucketName "abc" whose
						// WorkingFolder/abc exists gets folderName "abc". A link with neither
						// name, or whose project file fails to open while bucketName is missing,
						// is unavailable. A folderName whose folder is missing, with a bucketName
						// folder that is also missing, is left as it is.
						if (!string.IsNullOrEmpty(link.folderName))
						{
							projectPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, link.folderName);
						}

						if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
						{
							if (string.IsNullOrEmpty(link.bucketName))
							{
								var project = Project.TryOpen(ralveto.ProjectReference.MakeFilePath(link.folderName));
								if (project != null)
								{
									if (!string.IsNullOrEmpty(project.Params.bucketName))
									{
										link.bucketName = project.Params.bucketName;
										THIS.updateCadLink(link, out _, out _);
									}
									// The project is opened only to read bucketName and is
									// disposed right away.
									project.Dispose();
								}
								else
								{
									available = false;
								}
							}
						}
						else if (!string.IsNullOrEmpty(link.bucketName))
						{
							projectPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, link.bucketName);
							if (Directory.Exists(projectPath))
							{
								link.folderName = link.bucketName;
								THIS.updateCadLink(link, out _, out _);
							}
						}
						else
						{
							available = false;
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception during the repair also marks the link unavailable, so it is
					// deleted.
					DorviLin.SLog.Write(ex.ToString());
					available = false;
				}

				if (!available)
				{
					THIS.deleteCadLink(link);
					link = null;
				}
			}
			return link;
		}

		//Разбирает результат обновления проекта и заполняет message, try_error_renew, try_renew и try_reauth
		//вернёт false, если продолжать нельзя
		protected bool doUpdateProjectErrorRenew(ProjectReference projectReference, App.ResultExt resExt, out string message, out bool try_error_renew, out bool try_renew, out bool try_reauth)
		{
			message = string.Empty;
			try_error_renew = false; //ошибка
			try_renew = false; //пробуем обновить секретный ключ
			try_reauth = false;

			// An RPC failure leaves all the retry flags false and the method still returns true.
			// Only FileAccessError returns false.
			if (resExt.rpcRes != DorviLin.RPC.Result.Ok)
			{
				message = Resources.Error_Internal + ". Rpc: " + resExt.rpcRes.ToString();
			}
			else
			{
				// Unauthorized sets only try_reauth, with an empty message; AccessDenied,
				// FileNotFound, Offline and InactiveProjectLogin set a message and try_renew;
				// every other code sets try_error_renew.
				Result resCode = resExt.resInfo.res;
				switch (resCode)
				{
				case Result.Unauthorized: try_reauth = true; break;
				case Result.AccessDenied: //AppShareMirror - не подключен
					message = Resources.Error_NotEnoughRights;
					try_renew = true;
					break;
				case Result.FileNotFound:
					message = Resources.Error_LinkedProjectNotFound;
					try_renew = true;
					break; //проробуем запустить Markers с параметрами проекта, секретный ключ у нас есть
				case Result.Offline:
					message = Resources.Error_CantExportOffline;
					try_renew = true;
					break; //проробуем запустить Markers с параметрами проекта, секретный ключ у нас есть
				case Result.InactiveProjectLogin:
					message = Resources.Error_ProjectInactive;
					try_renew = true;
					break;//проробуем запустить Markers с параметрами проекта, секретный ключ у нас есть

				// Shows a warning in the markers window and returns before the log line, so this
				// case is not logged here.
				case Result.FileAccessError: //выключен сетевой диск
					message = String.Format(Resources.Error_NetworkPathUnavailable1, projectReference.LocalStoragePath);
					App.THIS.markersWindow.show_warning(message, Resources.Error_NetworkPathUnavailable2, false);
					return false;//ни при каких условиях не продолжаем

				default: //AppShareMirror - не подключен //приложение получателя уже закрыто(невернй вх параметр)
					message = Resources.Error_Internal + ". " + resExt.resInfo.ToString();
					try_error_renew = true;
					break;
				}
			}
			DorviLin.SLog.Write("RequestExport.Stage: doUpdateProjectErrorRenew: {0}", message);
			return true; //не нужно выполнять дополнительных проверок, просто игнорируем эту ошибку(те данные не отправились)
		}

		protected static void GetExportAccessRights(HostApp.Id hostAppId, Project project, Project.Cad cadScene, out exportAccessRights access)
		{
			// Wraps the single scene in a one-item array for the overload below.
			GetExportAccessRights(hostAppId, project, new Project.Cad[] { cadScene }, out access);
		}

		protected static void GetExportAccessRights(HostApp.Id hostAppId, Project project, IEnumerable<Project.Cad> cadScenes, out exportAccessRights access)
		{
			// All three rights start false, so a null project leaves them all false.
			access.enableView = false;
			access.enable3d = false;
			access.enable2d = false;

			if (project != null)
			{
				if (cadScenes != null)
				{
					// All() returns true for an empty sequence, so no scenes means 3D and 2D are
					// both allowed; a null sequence leaves both false.
					access.enable3d = cadScenes.All(scene => project.IsEnableEdit(scene));
					access.enable2d = cadScenes.All(scene => project.IsEnableCreate2d(scene));
				}
				access.enableView = project.IsEnable(vim.Marker.OP.EditViewpoints);
			}

			// For an import-plugin host, 2D and view rights are forced off, while the 3D right
			// keeps its computed value.
			if (HostApp.IsImportPlugin(hostAppId))
			{
				//плагин прямого импорта может создать только 3д модели и исходники
				access.enable2d = false;
				access.enableView = false;
			}
		}

		/// <summary>
		/// Only turns export options off where a right is missing; it never turns one on.
		/// </summary>
		protected static void UpdateExportParamsFromAccess(ExportParams exportParams, in exportAccessRights access)
		{
			if (!access.enable3d)
			{
				exportParams.model3d = false;
			}

			if (!access.enable2d)
			{
				exportParams.sheets = false;
			}

			if (!access.enableView)
			{
				exportParams.views = false;
			}
		}

		protected static ResultInfo CheckVersion4Project(Project project)
		{
			// Versions are compared as case-insensitive culture text, not as numbers; a project
			// whose version sorts below ProjectParams.ClassVersion is rejected.
			if (String.Compare(project.Params.version, ProjectParams.ClassVersion, StringComparison.InvariantCultureIgnoreCase) < 0)
			{
				return new ResultInfo(Result.UnexpectedError, "Export to Evvirel 4 project is not supported");
			}
			return ResultInfo.Ok;
		}
	}
}

}
