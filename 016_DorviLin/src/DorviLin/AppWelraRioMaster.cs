/*
 * Runs one scheduled export from start to finish. OnExport decodes the request and rejects bad
 * hosts and empty cad ids. It then launches a CAD process through the hub and polls on the
 * dispatcher until the requested document is active. The export then runs in sheet batches over
 * RPC, and after each batch an on-disk ExportStateFile is re-read to decide whether to continue in
 * the same process, relaunch it, or close it and report. A one-second DispatcherTimer reads a
 * second handle on that state, logs progress and memory, and closes or relaunches a CAD that has
 * stalled. Direct-import requests are relayed to the GUI peer that sent the export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PellaTia;
using Microsoft.Win32;
using RpcResponse = DorviLin.RPC.RpcResponse;
using amazon.lib;
using ralveto;
using ralveto.DataModels;
using vim;
using vimexp;
using DorviLin;
using vim.AppOp;

namespace DorviLin
{
	public class AppWelraRioMaster : AppCadMasterClient, ICadExporter, IDirectImportReceiver
	{
		public static AppWelraRioMaster Instance;

		/// <summary>
		/// The current export's arguments, answer callback, progress and CAD client. The timer,
		/// launch and batch code all share it, and clearing appCad makes later timer ticks and
		/// batch answers stop early.
		/// </summary>
		ExportRequest	export_request;

		/// <summary>
		/// State handle used by the batch loop. doExport creates it only while it is null, so it
		/// lives across CAD relaunches and later batches resume from its saved sheet index.
		/// </summary>
		ExportStateFile	export_params_state = null;
		/// <summary>
		/// Second handle on the same branch folder's state, read only by Timer_Tick. While it is
		/// null the timer does nothing, so supervision begins with the first doExport.
		/// </summary>
		ExportStateFile	timer_export_params_state = null;
		/// <summary>
		/// Progress the timer last saw. When it is null, the next tick only records a baseline
		/// time.
		/// </summary>
		ExportState		lastState = null;
		/// <summary>
		/// Time of the last progress the timer saw, and time the CAD's memory figure last moved.
		/// Both drive the stall expiry in Timer_Tick.
		/// </summary>
		DateTime		lastChangesDateTime;
		DateTime		lastMemoryChangesDateTime;
		/// <summary>
		/// startMem is the CAD memory at the previous batch boundary, used for per-batch growth.
		/// timer_startMem is the value from the previous tick.
		/// </summary>
		Int64			startMem;
		Int64			timer_startMem;
		/// <summary>
		/// Available memory at the previous batch boundary, kept only for the diff_avail figure in
		/// the log.
		/// </summary>
		Int64			startAvail;

		readonly DispatcherTimer	timerTick;
		public readonly TimeSpan	TICK_PERIOD = TimeSpan.FromSeconds(1);

		System.Diagnostics.PerformanceCounter avail_mem_pc;
		/// <summary>
		/// Last CAD memory reading in MB. Because it is kept between calls, a query that times out
		/// or fails returns the previous reading instead of zero.
		/// </summary>
		int lastRevitMemMB = 0;
		/// <summary>
		/// Running mean of CAD memory growth per batch, used to decide whether another batch fits
		/// in free memory.
		/// </summary>
		AverageData diff_avg	= new AverageData();

		/// <summary>
		/// Integer mean that truncates, and returns 0 before any sample is added. For example,
		/// adding 100 MB and 301 MB gives (401 MB)/2, rounded down.
		/// </summary>
		class AverageData
		{
			Int64 summ = 0;
			Int64 count = 0;
			public void Add(Int64 val)
			{
				this.summ += val;
				this.count++;
			}
			public Int64 Get()
			{
				if( count == 0 ) return 0;
				return summ / count;
			}
		}

		/// <summary>
		/// Returns available bytes from the performance counter when one exists. A missing counter,
		/// or any exception while reading it, falls back to DeviceInfo.GetAvailMem.
		/// </summary>
		Int64 getAvailMem()
		{
			try
			{
				if (this.avail_mem_pc != null)
				{
					return Convert.ToInt64(this.avail_mem_pc.NextValue());
				}
			}
			catch { }
			return DeviceInfo.GetAvailMem();
		}

		/// <summary>
		/// Asks the CAD over RPC for its process memory in MB and blocks up to one second for the
		/// reply. The result is converted to bytes, e.g. 1500 MB gives 1,572,864,000. With no CAD
		/// it yields 0.
		/// </summary>
		Int64 getCadMem()
		{
			AutoResetEvent autoEvent = new AutoResetEvent(false);
			if( this.export_request.appCad != null )
			{
				this.export_request.appCad.rpc.request("rpcRequestProcessMemory", null, (RPC.Result res, byte[] data) =>
				{
					if( res == RPC.Result.Ok )
					{
						lastRevitMemMB = MsgArgInt.Deserialize(data).val;
					}
					autoEvent.Set();
				});
				// The wait result is ignored. On timeout the stale lastRevitMemMB is returned.
				if (autoEvent.WaitOne(1000)) {}
			}
			else
			{
				lastRevitMemMB = 0;
			}
			return lastRevitMemMB * 1024l * 1024l;
		}

		public Dispatcher dispatcher { get; }

		/// <summary>
		/// Connects the export handler to the hub as its own peer (WelraRio), on the calling (UI) thread's
		/// dispatcher, and starts the one-second supervision timer. The command line is only logged.
		/// </summary>
		public AppWelraRioMaster(string[] args) : base(new AppConfig(AppType.WelraRio.ToString()) { type = AppType.WelraRio }, null)
		{
			Log.Write("ExportHandler args: " + string.Join(" ", args ?? new string[0]));
			// Captures the calling thread's dispatcher. Timer ticks and the document-loading
			// retries are queued on it, so the constructor has to run on the UI thread.
			this.dispatcher = Dispatcher.CurrentDispatcher;
			try
			{
				this.avail_mem_pc = new System.Diagnostics.PerformanceCounter("Memory", "Available Bytes");
			}
			catch (Exception e)
			{
				// Without the counter getAvailMem asks the device instead.
				Log.Write("Available memory counter: " + e.Message);
				this.avail_mem_pc = null;
			}
			ServiceClient.Singleton.Init(this, ServiceClient.NewAppMirror);
			ServiceClient.Singleton.Begin(30);
			// Ticks start right away but return early until a CAD is attached, its document is
			// loaded and doExport has created the timer's state handle.
			this.timerTick = new DispatcherTimer(TICK_PERIOD, DispatcherPriority.Normal, Timer_Tick, this.dispatcher);
			this.timerTick.Start();
		}

		public string UserEMail { get; private set; }

		/// <summary>
		/// Remembers the email from the share peer's online message. Other peer types are ignored.
		/// </summary>
		private void webShareOnlineOnConnected(AppClient app)
		{
			if (app is AppShareMirrorClient sharePipe)
			{
				sharePipe.eventOnOnline += msgOnline => { this.UserEMail = msgOnline.email; };
			}
		}

		public override void OnConnected(AppClient app)
		{
			base.OnConnected(app);
			webShareOnlineOnConnected(app);
		}

		/// <summary>
		/// Clearing the timer's state handle makes Timer_Tick return at its null check. Clearing
		/// lastState makes the next supervised tick record a fresh baseline.
		/// </summary>
		void ResetStates()
		{
			lastState = null;
			timer_export_params_state = null;
		}

		/// <summary>
		/// Supervises the running export once per second on the dispatcher. It compares the state
		/// file with lastState, logs progress or waiting time with memory figures, and after a long
		/// stall either leaves the CAD running, relaunches it, or ends the request.
		/// </summary>
		public async void Timer_Tick(object sender, EventArgs e)
		{
			if (export_request.appCad == null)
			{
				Log.Write("no cad launched");
				return;
			}
			
			if (!IsDocumentLoaded) // not opened yet
			{
				Log.Write("document is not loaded");
				if( !string.IsNullOrEmpty( this.export_request.appCad.documentActive ))
				{
					Log.Warning("... but currently cad have: " + this.export_request.appCad.documentActive + "\nActive model: " + this.export_request.appCad.modelActive);
				}
				return;
			}

			// for crashed -T and deleted logs
			if( this.timer_export_params_state == null )
			{
				return;
			}

			// The first tick with state present only stamps both times, so waiting is measured
			// from this point.
			if( this.lastState == null)
			{
				this.lastState = new ExportState();
				DateTime tmnow;
				this.lastChangesDateTime = tmnow = DateTime.Now;
				this.lastMemoryChangesDateTime = tmnow;
			}
			else
			{
				// Re-reads the state the CAD writes, so the fields compared below are current.
				this.timer_export_params_state.ReOpen();
				Int64 mb_mem = this.getCadMem();
				// Compared with the previous tick, not with the batch start. Any change, including
				// a drop, counts as memory activity.
				Int64 mem_diff = mb_mem - this.timer_startMem;
				if( mem_diff != 0 )
				{
					this.lastMemoryChangesDateTime = DateTime.Now;
				}
				Int64 avail = this.getAvailMem();
				this.timer_startMem = mb_mem;
				bool changedModel	= this.lastState.model3d != this.timer_export_params_state.model3d_completed;
				bool changedSheet	= this.lastState.sheet_index != this.timer_export_params_state.sheet_index;
				bool changedViews	= this.lastState.views != this.timer_export_params_state.views_completed;

				// 3D counts as progress only until it has been recorded as completed. Sheets and
				// views count on any change. For example, with initial_sheets set, a stored sheet
				// index of 4 and a file value of 5 count as progress.
				if( (!this.lastState.model3d && this.timer_export_params_state.initial_model && changedModel)
				||	(                               this.timer_export_params_state.initial_sheets && changedSheet)
				||	(                               this.timer_export_params_state.initial_views && changedViews )
				)
				{
					string msg = "";
					if (!this.lastState.model3d && changedModel)
					{
						// model3d latches: once it is recorded, later changes to model3d_completed
						// are not reported.
						this.lastState.model3d = this.timer_export_params_state.model3d_completed;
						msg += "3D";
					}
					if( changedViews )
					{
						this.lastState.views = this.timer_export_params_state.views_completed;
						if (msg.Length > 0) msg += ", ";
						msg += "views";
					}
					if( changedSheet )
					{
						this.lastState.sheet_index = this.timer_export_params_state.sheet_index;
						if (msg.Length > 0) msg += ", ";
						msg += "sheet #" + (this.lastState.sheet_index);
					}
					DateTime tmnow;
					this.lastChangesDateTime = tmnow = DateTime.Now;
					this.lastMemoryChangesDateTime = tmnow;
					Log.Write($"  {"done",-10}: {msg,-20} ({getMemString(mb_mem, avail, mem_diff)})");
				}
				else
				{
					const int EXPIRE_MINUTE = 60;
					int expire_minute = EXPIRE_MINUTE;
					string waitingString = "Unknown";
					// A stalled 3D export gets double the expiry, 120 minutes. Otherwise the label
					// names what is awaited and the limit stays 60 minutes.
					if( this.timer_export_params_state.initial_model && !this.lastState.model3d && !changedModel )
					{
						// A stalled 3D export gets 120 minutes before it counts as expired,
						// while views and sheets get 60.
						expire_minute = EXPIRE_MINUTE*2;
						waitingString = "3D";
					}
					else if( this.timer_export_params_state.initial_views && !changedViews )
					{
						waitingString = "views";
						expire_minute = EXPIRE_MINUTE;
					}
					else if( this.timer_export_params_state.initial_sheets && !changedSheet )
					{
						// Shows the next sheet. For example, a recorded index of 4 logs "sheet
						// #5".
						waitingString = "sheet #" + (this.lastState.sheet_index+1);
						expire_minute = EXPIRE_MINUTE;
					}

					TimeSpan waitingTimespan = DateTime.Now - this.lastChangesDateTime;
					Log.Write($"  {"processing",-10}: {waitingString,-11} : {ralveto.Utils.MillisecToString((long)waitingTimespan.TotalMilliseconds),6} ({getMemString(mb_mem, avail, mem_diff)})");
					// Memory counts as changed if it moved within half the expiry: 30 minutes for
					// the 60-minute limit, 60 minutes for the 120-minute limit.
					int half_minute = expire_minute/2;

					bool memoryChanged = false;
					memoryChanged = (DateTime.Now - this.lastMemoryChangesDateTime) < TimeSpan.FromMinutes(half_minute);

					// On expiry the clock is reset, so the next check comes one full period later.
					// A CAD whose memory still moved recently is left running.
					if( waitingTimespan > TimeSpan.FromMinutes(expire_minute))
					{
						Log.Write("export was not changed at last {0}min, memoryChanged = {1}", (waitingTimespan.TotalMinutes).ToString("f1"), memoryChanged);
						this.lastChangesDateTime = DateTime.Now;
						if (!memoryChanged)
						{
							// In this branch memoryChanged is false, so the relaunch decision
							// rests only on whether the state file changed on reopen. If it did
							// not, tryRestartCad closes the CAD and ends the request.
							this.export_params_state.ReOpen(); // update changedOnReopen state
							await vim.AppOp.AsyncUtil.SynchronizationContextUI;
							await this.tryRestartCad(memoryChanged || this.export_params_state.changedOnReopen, "Cad is not responding still " + ralveto.Utils.MillisecToString(expire_minute * 60 * 1000));
						}
					}
				}
			}
		}

		static string getMemString(Int64 mem, Int64 avail, Int64 diff)
		{
			return "mem:" + mem.ToMBString() + ", avail:" + avail.ToMBString() + ", diff:" + diff.ToMBString();
		}

		public void OnExit()
		{
		}

		/// <summary>
		/// Asks the share peer to close the CAD identified by its PeerID and returns the reported
		/// success. With no connected CAD it sends nothing, leaves appCad as it is and returns
		/// false.
		/// </summary>
		async Task<bool> closeCad()
		{
			AppCadMirrorClient appCad = this.export_request.appCad;
			if (appCad != null && appCad.IsConnected)
			{
				this.export_request.appCad = null; // before the close: the closing CAD's pending export then fails (Disconnected) as an answer of no CAD, not as an error of this export
				RpcResponse res = await this.rpc.requestAsync(this.appShare, "rpcRequestCloseApp", MsgArg.FromInt(appCad.PeerID).ToBytes());
				bool result = false;
				// An unreadable reply counts as failure.
				MsgArg.TryAsBool(res.data, false, out result);
				if( !result )
				{
					Log.Warning("closeCad: Revit may not be closed properly");
				}
				this.export_request.appCad = null;
				return result;
			}
			return false;
		}

        /// <summary>
        /// Always closes first. A relaunch reaches doExport again through document loading and
        /// resumes from the kept state. Otherwise the request ends with ERR_OTHER.
        /// </summary>
        private async Task tryRestartCad(bool restart, string msg)
        {
            await closeCad();
            if( restart )
            {
                await doLaunchCadAsync();
            }
            else
            {
                export_request.Exit(Result.ERR_OTHER, "tryRestartCad : " + msg, Resources.CannotConnectToAuthoringTool);
            }
        }

        /// <summary>
        /// Sheets per batch come from global config, defaulting to 50. ForceRevitReload, defaulting
        /// to false, forces a CAD relaunch after every batch.
        /// </summary>
        static int SheetBatchSize => ralveto.Utils.GlobalConfig.GetNumSheetsPerExport(50);

        static bool ForceRevitReload => ralveto.Utils.GlobalConfig.GetForceRevitReloadAfterSheetBatch(false);

        /// <summary>
        /// Sends one batch to the CAD. The first call records memory baselines and creates both
        /// state handles from the branch folder. Every call then computes the batch's first sheet,
        /// writes it to the state, copies the state into the export params and starts rpcExport.
        /// The reply goes to doRpcExportAnswer.
        /// </summary>
        void doExport()
		{
			if( this.export_params_state == null)
			{
				timer_startMem = startMem = this.getCadMem();
				this.startAvail = this.getAvailMem();
				Log.Write($"Export: {DateTime.Now}");
				this.export_params_state = new ExportStateFile(this.export_request.args.exportArgs.branch_folder);
				this.timer_export_params_state = new ExportStateFile(this.export_request.args.exportArgs.branch_folder);

				this.export_params_state.sheet_batch_size = SheetBatchSize;
				// The batch size is written to the file before the request params are merged into
				// the state.
				this.export_params_state.WriteFile();

				this.export_params_state.setFromParams(this.export_request.args.exportArgs.export_params);
				this.timer_export_params_state.setFromParams(this.export_request.args.exportArgs.export_params);
			}

			Log.Write("{");
			Log.PushIndent();

			int start_sheet_index = 0;
			if (this.export_params_state.initial_sheets )
			{
				if( this.export_params_state.batchSizes.Count == 0)
				{
					// Without recorded pack sizes, the start is rounded down to a batch boundary,
					// so an interrupted batch is replayed whole. For example, index 137 with size
					// 50 gives 100.
					start_sheet_index = this.export_params_state.sheet_index - this.export_params_state.sheet_index % this.export_params_state.sheet_batch_size;
				}
				else
				{
					// support new settings sheet_batch_size in callback by force_revit_reload_after_sheet_batch
					var packs = this.export_params_state.batchSizes;
					// Walks cumulative pack sums to find the pack holding sheet_index. For
					// example, with packs [50, 30, 40] and index 65, the sums are 50 then 80, so
					// the start is 50 and the size is 30. With index 80 the start is 80 and the
					// size is 40.
					if( packs.Count > 0 )
					{
						int sum = 0;
						int prev_sum = 0;
						foreach(var it in packs )
						{
							prev_sum = sum;
							sum += it;
							if( this.export_params_state.sheet_index < sum)
							{
								if( this.export_params_state.sheet_index != prev_sum )
								{
									start_sheet_index = prev_sum;
								}
								else
								{
									start_sheet_index = this.export_params_state.sheet_index;
								}
								this.export_params_state.SetBatchSize(it);
								Log.Write($"sheet_batch_size={this.export_params_state.sheet_batch_size}");
								break;
							}
						}
						// When no pack contains sheet_index, the start stays 0. The export then
						// resumes at sheet_index itself, using the last pack's size.
						if( start_sheet_index == 0 )
						{
							Log.Write("can't find batch. possible number of sheets in some doc increased during export");
							start_sheet_index = this.export_params_state.sheet_index;
							this.export_params_state.SetBatchSize(packs.Count > 0 ? packs[packs.Count - 1] : SheetBatchSize);
						}
					}
				}
				this.export_params_state.SetSheetIndex(start_sheet_index);
				this.export_params_state.SetCommited(false); // open file on close cad
			}

			// The CAD reads its resume point from the serialized params, so the state has to be
			// applied before serialization.
			this.export_params_state.applyStateToParams(this.export_request.args.exportArgs.export_params);

			// Cancellation is checked before each batch, so a cancel takes effect at the next
			// batch boundary.
			if (this.export_request.progress.isCancelRequest())
			{
				this.closeCad();
				this.export_request.Exit(Result.ERR_CANCEL, this.export_request.args.exportArgs.error_message, Resources.ScheduledTaskHasBeenCancelled);
				return;
			}

			this.export_request.appCad.rpc.task("rpcExport",
				ExportArgs.SerializeToBytes(this.export_request.args.exportArgs),
				(res, data) =>
				{
					doRpcExportAnswer(res, data, start_sheet_index);
				}, 
				this.export_request.progress, null);
		}

		/// <summary>
		/// Handles one batch reply on the UI context. Depending on the outcome it drops the reply,
		/// relaunches after an RPC error, stops on the final batch, continues or relaunches when
		/// work remains, or reports the result. Every path pops the indent pushed by doExport. The
		/// continue path pops before calling doExport, which pushes again.
		/// </summary>
		private async void doRpcExportAnswer(RPC.Result res, byte[] data, int start_sheet_index)
		{
            await vim.AppOp.AsyncUtil.SynchronizationContextUI;

            // A null appCad means the CAD was closed while the batch ran, so the reply is dropped.
            if (this.export_request.appCad == null)
            {
                Log.Write("rpcExport answer : appCad == null");
                Log.PopIndent();
                Log.Write("}");
                return;
            }

            this.export_params_state.ReOpen();

            Log.Write("rpcExport answer: res={0}, commited:{1}, change:{2}", res, this.export_params_state.commited, this.export_params_state.changedOnReopen);

            // For example, start 100 with batch size 50 expects index 150.
            int expected_sheet_index = start_sheet_index + this.export_params_state.sheet_batch_size;

            // After an RPC failure the CAD is relaunched only if the state file changed since it
            // was last read, meaning the batch made progress. Otherwise the request ends.
            if (res != RPC.Result.Ok)
            {
                await this.tryRestartCad(this.export_params_state.changedOnReopen, "RPC error: " + res);
                Log.PopIndent();
                Log.Write("}");
                return;
            }

            // else

            if( data == null )	// last batch ended
            {
                await this.closeCad();
                Log.PopIndent();
                Log.Write("}");
                return;
            }

            ExportArgs export = ExportArgs.Deserialize(data);
            bool expectedSheetsCompleted = true;
            // upd
            if( this.export_request.args.exportArgs.export_params.model3d )
            {
                if( !this.export_params_state.model3d_completed )
                {
                    expectedSheetsCompleted = false;
                }
                Log.Write("Export: model " + (this.export_params_state.model3d_completed ? "completed" : "uncompleted"));
            }
            if( this.export_params_state.has_more_sheets )
            {
                expectedSheetsCompleted = false;
                Log.Write($"Export: {this.export_params_state.sheet_index} sheets completed");
                // A reported index that differs from the expected one is overwritten. For example,
                // expected 150 and reported 143 set 150, and with fixed batches the next start is
                // 150 - 150 % 50 = 150.
                if( this.export_params_state.sheet_index != expected_sheet_index )
                {
                    Log.Write($" sheet_index ({this.export_params_state.sheet_index}) != expected_sheet_index ({expected_sheet_index})");
                    // still have more sheets to export !

                    this.export_params_state.SetSheetIndex(expected_sheet_index);
                }
            }

            if (export.res == 0 && !expectedSheetsCompleted)        // even if !has_more_sheets because of possible errors inside export
            {
                Log.PopIndent();
                Log.Write("}");

                Int64 mem = this.getCadMem();
                // Per-batch memory growth of the CAD feeds the running mean, and the new readings
                // become the next baselines.
                Int64 mem_diff = mem - this.startMem;
                this.diff_avg.Add(mem_diff);
                Int64 avail = this.getAvailMem();
                Int64 avail_diff = avail - this.startAvail;
                Log.Write($"Export: continue ({getMemString(mem, avail, mem_diff)}/{this.diff_avg.Get().ToMBString()} diff_avail:{avail_diff.ToMBString()}): {DateTime.Now}");
                this.startMem = mem;
                this.startAvail = avail;

                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                // Continues in the same process while three times the mean growth fits in
                // available memory. For example, a mean of 800 MB with 3 GB free continues, while
                // 2 GB free leads to a relaunch, which resumes through document loading.
                if (this.diff_avg.Get() * 3 < avail && !ForceRevitReload)
                {
                    doExport();
                }
                else
                {
                    this.export_params_state.StatsAddRevitRestart();
                    Log.Write("possible low memory. restarting cad...");
                    await this.closeCad();
                    await this.doLaunchCadAsync();
                }
            }
            else
            {
                // Reached when all expected work is done or the CAD reported an error. The CAD is
                // closed before the result is sent.
                this.export_params_state.PrintSheetStats();
                await this.closeCad();

                if (export.res != 0)
                {
                    // A pending cancel takes priority over the CAD's own error code.
                    if (this.export_request.progress.isCancelRequest())
                    {
                        this.export_request.Exit(Result.ERR_CANCEL, export.error_message, Resources.ScheduledTaskHasBeenCancelled);
                    }
                    else
                    {
                        this.export_request.Exit((Result)export.res, export.error_message, export.user_message);
                    }
                    Log.PopIndent();
                    Log.Write("}");
                    return;
                }

                // Restores the params from the state before reporting success.
                this.export_params_state.restoreParams(this.export_request.args.exportArgs.export_params);
                this.export_request.ExitOk();

                Log.PopIndent();
                Log.Write("}");
            }
        }

		/// <summary>
		/// Logs only when the name changes, so repeated polling does not flood the log.
		/// </summary>
		void UpdateLoadedDocument(string document, string model)
		{
			if( _loadedDocumentName != document )
			{
				Log.Write("New loaded document = `" + document + "`");
				this._loadedDocumentName = document;
			}
			if (_loadedModelName != model)
			{
				Log.Write("New loaded model = `" + model + "`");
				this._loadedModelName = model;
			}
		}


		/// <summary>
		/// A match on either the file path or the model name is enough, ignoring case. appCad must
		/// be non-null.
		/// </summary>
		bool IsDocumentLoaded
		{
			get
			{
				return string.Equals(this.export_request.appCad.documentActive, this.export_request.args.cad_file_path, StringComparison.InvariantCultureIgnoreCase) ||
				       string.Equals(this.export_request.appCad.ModelName, this.export_request.args.ModelName, StringComparison.InvariantCultureIgnoreCase);
			}
		}

		/// <summary>
		/// Both values can be overridden from the registry each time doLaunchCadAsync runs.
		/// </summary>
		private int timeoutLoadingCad = 60; // default 60 m
		private int _delayBeforeExportSec = 30; // default 30 sec

		/// <summary>
		/// Polls until the requested document is active by re-queuing itself on the dispatcher.
		/// startLoading is carried across retries, so the timeout counts from the first attempt. It
		/// stops on a loaded document (the export starts), a timeout, or a disconnected CAD.
		/// Exceptions are logged and polling goes on.
		/// </summary>
		private void tryLoadingCad(DateTime startLoading)
		{
			try
			{
                UpdateLoadedDocument(this.export_request.appCad.documentActive, this.export_request.appCad.modelActive);

				if (IsDocumentLoaded)
				{
					Log.Write("Document is loaded, starting export");

					Log.Write($"tryLoadingCad: wait {_delayBeforeExportSec} sec before export");
					if (_delayBeforeExportSec > 0)
					{
						// Sleeps on the dispatcher thread, so timer ticks and other queued work
						// wait until the delay ends.
						Thread.Sleep(1000 * _delayBeforeExportSec);
					}
					
					doExport();
					return;
				}
				if (DateTime.Now - startLoading > TimeSpan.FromMinutes(this.timeoutLoadingCad))
				{
					export_request.Exit(Result.ERR_OTHER, "Timeout Cad loading scene", Resources.AuthoringToolClosedOnTimeout);
					return;
				}
				if (false == this.export_request.appCad.IsConnected)
				{
					export_request.Exit(Result.ERR_OTHER, "Cad ended on open scene", Resources.AuthoringToolClosedDuringSceneOpening);
					return;
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("tryLoadingCad", ex);
			}

			Thread.Sleep(1);
			dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { this.tryLoadingCad(startLoading); }));
		}

        /// <summary>
        /// Launch/Open Cad Application with Timeout controls
        /// </summary>

        private void doLoadingCad() {
			Log.Write("LoadingCad: {0}", DateTime.Now);

			tryLoadingCad(DateTime.Now);
		}

		/// <summary>
		/// Reads the registry overrides, resolves the CAD install location from cad_id and builds
		/// the launch environment, then launches through the hub. Since OnExport starts it on the
		/// thread pool, it switches to the UI context before document polling begins.
		/// </summary>
		private async Task doLaunchCadAsync()
		{
			Log.Write("ModelInfo {");
			Log.PushIndent();

			Log.Write($"FilePath: {export_request.args.cad_file_path}\nModel Name: {export_request.args.ModelName}");
			Log.PopIndent();
			Log.Write("}");

			AppWelraRioMaster.RegGetIntOverride("timeoutLoadingCad", ref timeoutLoadingCad);
			AppWelraRioMaster.RegGetIntOverride("exportHandlerDelayBeforeExport", ref _delayBeforeExportSec);

			Log.Write($"LaunchCad: timeout={timeoutLoadingCad} min, _delayBeforeExport={_delayBeforeExportSec} sec");

			string cadLoc = ralveto.Utils.RegGetCadLocation(export_request.args.cad_id);
			// A missing install location ends the request with ERR_OTHER and no launch is
			// attempted.
			if (string.IsNullOrEmpty(cadLoc))
			{
				string msg = Resources.PathToTheCadNotFound;
				export_request.Exit(Result.ERR_OTHER, $"Location for cad_id='{export_request.args.cad_id}' not found", 
					string.Format(msg, (HostApp.Id)export_request.args.cad_host_app_id));
				return;
			}

			ExportParams exportParams = export_request.args.exportArgs.export_params;
			ExportNightEnv env = exportParams.GetEnvForRevit(export_request.args.cad_file_path);
			env.TaskRunUuid = export_request.args.TaskRunUuid;

			export_request.appCad = await LaunchNewRevitViaService(env, exportParams, cadLoc, export_request.args.cad_id);

			if (export_request.appCad != null)
			{
				await vim.AppOp.AsyncUtil.SynchronizationContextUI;

				this.doLoadingCad();
			}
		}

        /// <summary>
        /// Asks the share peer to start the CAD with the serialized environment in a single
        /// variable, adding language arguments when the settings give a code. The reply carries a
        /// process id, which is resolved to the hub's client for that process. It returns null
        /// after ending the request on a failed RPC or a negative pid, and also when the process's
        /// client is not an AppCadMirrorClient.
        /// </summary>
        private async Task<AppCadMirrorClient> LaunchNewRevitViaService(ExportNightEnv env, ExportParams exportParams, string cadPath, string cadId)
		{
			Log.Write("Attempt to start new Revit");

			string envSerialized = ExportNightEnvVariable.Serialize(env);

			exportParams.settings_dictionary.TryGetValue("REVIT_LANGUAGE_CODE", out string languageCode);
			var launchArgs = new LaunchArgs
			{
				FullName = cadPath,
				EnvVariables = new List<EnvVariablePair> { new EnvVariablePair { Key = "BELDELIN_EXPORT_FILE", Value = envSerialized } },
				KeepProcessPointer = true
			};

			if (!String.IsNullOrEmpty(languageCode))
			{
				launchArgs.Args = new List<string>() { "/language", languageCode };
			}

			// Removes any existing state file in the log directory before the new process starts.
			ExportStateFile.Delete(ralveto.Utils.MakeLogDirPath());

            // The launch time bounds the journal check for license status when the launch fails.
            DateTime datetimeLaunch = DateTime.Now;

            RpcResponse res = await this.rpc.requestAsync(this.appShare, "rpcRequestLaunchCadNew", LaunchArgs.SerializeToBytes(launchArgs));
			
			
			if (res.status != RPC.Result.Ok)
			{
				await vim.AppOp.AsyncUtil.SynchronizationContextUI;
				this.export_request.Exit(Result.ERR_OTHER,
					$"Error launch {this.export_request.args.cad_id}: {cadPath} {this.export_request.args.cad_file_path}",
					Resources.AuthoringToolFailedToLaunch);
				return null;
			}

            var pid = MsgArgInt.Deserialize(res.data).val;

			// A negative pid means the launch failed. The journal's license status decides whether
			// the user message adds a login hint.
			if (pid < 0)
			{
				RevitJournalAnalyzer.LicenseStatus licStatus = RevitJournalAnalyzer.CheckLicenseStatus(cadId, datetimeLaunch);

				await vim.AppOp.AsyncUtil.SynchronizationContextUI;
				this.export_request.Exit(Result.ERR_OTHER,
					$@"Error launch {export_request.args.cad_id}: {cadPath} {export_request.args.cad_file_path}",
					ShowLoginMessage(licStatus) ? Resources.AuthoringToolFailedToLaunch + ". " + Resources.CheckLoginToAutodesk : Resources.AuthoringToolFailedToLaunch);
				return null;
			}

            return ServiceClient.Singleton.GetApp(pid) as AppCadMirrorClient;
		}

		/// <summary>
		/// Builds a Model from the request's path, model name and cad id, and asks the hub for an
		/// already loaded CAD matching it.
		/// </summary>
		private static bool TryFindLoadedAppCad(ExportHandlerArgs args, out AppCadMirrorClient appCad)
		{
			var model = new Model
			{
				FilePath = args.cad_file_path,
				ModelName = args.ModelName,
				CadFullId = args.cad_id
			};

			return ServiceClient.Singleton.TryFindLoadedAppCad(model, out appCad);
		}


		/// <summary>
		/// AppCommon method, run in UI thread
		/// </summary>
		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			Log.Write("OnExport");
			Log.Flush();
			this.ServiceGUI = from;
			this.export_request.answer = answer;
			this.export_request.progress = progress;

			try
			{
				this.export_request.args = ExportHandlerArgs.Deserialize(data);
			}
			catch (Exception ex)
			{
				string msg = ex.ToString();
				export_request.Exit(Result.ERR_OTHER, "export_request.args: " + msg, Resources.AuthoringToolReturnedIncorrectResponse);
				return;
			}

			// Any host id other than HostApp.Id.REVIT is answered with ERR_HOST_NOT_SUPPORTED.
			if( (HostApp.Id)this.export_request.args.cad_host_app_id != HostApp.Id.REVIT )
			{
				export_request.Exit(Result.ERR_HOST_NOT_SUPPORTED, $"Not supported handled cad: {(HostApp.Id)this.export_request.args.cad_host_app_id}", Resources.AuthoringCadNotSupportedByExportHandler);
				return;
			}

			if (string.IsNullOrEmpty(this.export_request.args.cad_id) )
			{
				string msg = $"cad_id is empty for cad: {(HostApp.Id)this.export_request.args.cad_host_app_id}";
				string pattern = Resources.PathToTheCadNotFound;
				export_request.Exit(Result.ERR_HOST_NOT_SUPPORTED, msg, string.Format(pattern, (HostApp.Id)this.export_request.args.cad_host_app_id) );
				return;
			}



            // Fire-and-forget: the task is not awaited, and failures in the launch are reported
            // through export_request.Exit inside it.
            Task.Run(() => doLaunchCadAsync()).ConfigureAwait(false);
		}

		/// <summary>
		/// Tries each hive and path from the search sequence in order and returns the first
		/// non-empty string. A null key reads the value directly under each path. It returns an
		/// empty or null result when nothing is found.
		/// </summary>
		internal static string RegGetStringFromCadPaths(string key, string value, bool silent)
		{
			string result = null;
			foreach ((nuint hive, string path) in ralveto.Utils.GetCadPathSearchSequence())
			{
				string subKey = key != null ? Path.Combine(path, key) : path;
				if (!string.IsNullOrEmpty(result = ralveto.Utils.RegGetString(hive, subKey, value, true)))
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Replaces value only when the registry string parses as an int. For example, "90" sets
		/// 90, while a missing value or "abc" keeps the default.
		/// </summary>
		internal static void RegGetIntOverride(String name, ref int value)
		{
			if (Int32.TryParse(RegGetStringFromCadPaths(null, name, true), out int override_value))
			{
				value = override_value;
			}
		}

		/// <summary>
		/// The login hint is shown only for the Checking and Error license states.
		/// </summary>
		internal static bool ShowLoginMessage(RevitJournalAnalyzer.LicenseStatus status)
		{
			return status == RevitJournalAnalyzer.LicenseStatus.Checking || status == RevitJournalAnalyzer.LicenseStatus.Error;
		}

		/// <summary>
		/// Set by OnExport. Direct-import requests can only be relayed after an export request has
		/// arrived.
		/// </summary>
		private AppCommon ServiceGUI;
		private string _loadedDocumentName;
		private string _loadedModelName;

		/// <summary>
		/// Passes the payload unchanged to the GUI peer under the same RPC name and returns its
		/// reply bytes whatever the result status. Before any export it answers with an ERR_OTHER
		/// SimpleResponse.
		/// </summary>
		public void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer) // direct import
		{
			if (ServiceGUI == null)
			{
				Log.Write("ServiceGUI == null, abort DirectImport request");
				SimpleResponse response = new SimpleResponse { Result = Result.ERR_OTHER, ErrorMessage = "Cannot retranslate DirectImport request to ServiceGUI" };
				answer(SimpleResponse.SerializeToBytes(response));
				return;
			}

			this.ServiceGUI.rpc.request(nameof(IDirectImportReceiver.RpcRequest_DirectImport_ImportModels), data,
				(result, output) =>
				{
					answer(output);
				});
		}
	}
}
