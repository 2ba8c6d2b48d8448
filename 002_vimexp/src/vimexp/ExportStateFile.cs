/*
 * Keeps export progress in a file named export.State inside a given folder so that a restarted
 * export can resume. Each modifying method first reloads the file with ReOpen, changes one part of
 * the in-memory ExportState and writes the whole state back, so values stored by another writer of
 * the same file are picked up before saving. Read-only properties expose the loaded state, hand
 * out copies of lists, and read zero when no sheet statistics exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vim;
using ralveto;

namespace vimexp {
	/// <summary>
	/// Serialization of class <see cref="ExportState"/> into file.
	/// </summary>
	public class ExportStateFile
	{
		ExportState state;
		const string fileName = "export.State";
		readonly string filePath;

		public static void Delete(string folder) {
			ralveto.Utils.TryDeleteFile(Path.Combine(folder, fileName));
		}
		private readonly object lockObject = new object();

		/// <summary>
		/// If the file is missing or cannot be read, starts from a fresh state with empty
		/// statistics, so later property reads find a non-null state.
		/// </summary>
		public ExportStateFile(string folder) {
			filePath = Path.Combine(folder, fileName);
			if (!ReOpen())
				state = new ExportState() { sheetStats = new SheetStats() };
		}

		/// <summary>
		/// Clears the parts already recorded as completed, so a resumed export skips the 3D model
		/// or the views.
		/// </summary>
		public void applyStateToParams(ExportParams export_params) {
			if (model3d_completed)
				export_params.model3d = false;
			if (views_completed)
				export_params.views = false;
		}
		public void setFromParams(ExportParams export_params) {
			state.initial_model3d = export_params.model3d;
			// Views count as initially requested only together with the 3D model.
			state.initial_views = export_params.model3d && export_params.views;
			state.initial_sheets = export_params.sheets;
		}
		public void restoreParams(ExportParams export_params) {
			export_params.model3d = state.initial_model3d;
			export_params.views = state.initial_views;
			export_params.sheets = state.initial_sheets;
		}

		/// <summary>
		/// Returns false when the file is absent or reading fails, leaving the current state as it
		/// is. With an existing state, the loaded values are copied into it field by field, and
		/// changedOnReopen reports whether the 3D-model flag, the views flag or the sheet index
		/// differ; fields not copied here keep their in-memory values.
		/// </summary>
		public bool ReOpen() {
			changedOnReopen = false;
			if (!File.Exists(filePath))
				return false;
			return ralveto.Utils.TryIO(() => {
				using (FileStream fs = File.OpenRead(filePath)) {
					var newState = ExportState.Deserialize(fs);
					if (state != null) {
						changedOnReopen = state.model3d != newState.model3d ||
											state.sheet_index != newState.sheet_index ||
											state.views != newState.views;
						state.model3d = newState.model3d;
						state.views = newState.views;
						state.sheet_index = newState.sheet_index;
						state.sheet_batch_size = newState.sheet_batch_size;
						state.has_more_sheets = newState.has_more_sheets;
						state.existing_sheets = newState.existing_sheets;
						state.batch_sizes = newState.batch_sizes;
						// Round-tripping through bytes gives the state its own SheetStats object;
						// only serialized counters survive, so the unserialized collection
						// counters come back as zero.
						state.sheetStats = newState.sheetStats != null ? SheetStats.Deserialize(SheetStats.SerializeToBytes(newState.sheetStats)) : null;
						state.docInfos = newState.docInfos != null ? new List<DocInfo>(newState.docInfos) : null;
					}
					else
						state = newState;
				}
			},"ExportStateFile.ReOpen", false).IsOk;
		}

		public bool changedOnReopen {get;private set; }
		// State information
		public bool model3d_completed {
			get { return state.model3d; }
		}
		public bool views_completed {
			get { return state.views; }
		}

		public int sheet_index {
			get { return state.sheet_index; }
		}
		public int sheet_batch_size {
			get { return state.sheet_batch_size; }
			set { state.sheet_batch_size = value; }
		}
		public bool has_more_sheets {
			get { return state.has_more_sheets; }
		}
		public bool commited{ get{ return state.commited; } }
		public string user_info{ get{ return state.userInfo; } }

		public bool initial_model {
			get{ return state.initial_model3d; } 
		}
		public bool initial_views {
			get{ return state.initial_views; } 
		}
		public bool initial_sheets {
			get{ return state.initial_sheets; } 
		}
		/// <summary>
		/// The list getters return copies, so changes made by the caller do not reach the stored
		/// state; a null list reads as empty.
		/// </summary>
		public List<string> existingSheets {
			get { return state.existing_sheets != null ? new List<string>(state.existing_sheets) : new List<string>(); }
		}

		public List<int> batchSizes {
			get { return state.batch_sizes != null ? new List<int>(state.batch_sizes) : new List<int>(); }
		}

		public List<DocInfo> docInfos {
			get { return state.docInfos != null ?  new List<DocInfo>(state.docInfos) : new List<DocInfo>(); }
		}
		public bool FirstSheetStep { get { return state.sheet_index == 0; } }
		public float Progress {
			get { return state.sheetStats?.progress ?? 0.0f; }
		}
		public float ProgressTmCommit {
			get { return state.sheetStats?.tm_commit ?? 0.0f; }
		}
		public float ProgressTmSheets {
			get { return state.sheetStats?.tm_sheets ?? 0.0f; }
		}

		// State modifications
		public bool WriteFile() {
			// File.Create truncates any existing file, so the whole state is rewritten each time.
			return ralveto.Utils.TryIO(() => {
				using (FileStream fs = File.Create(filePath)) {
					ExportState.Serialize(fs, state);
					fs.Flush();
				}
			}, "ExportStateFile.WriteFile", false).IsOk;
		}

		/// <summary>
		/// The list must hold at least one element, since batches[0] becomes the current batch
		/// size; the sheet index restarts at 0.
		/// </summary>
		public void SetBatches(List<int> batches) {
			ReOpen();
			Log.Write("ExportStateFile.SetBatches");
			state.batch_sizes = new List<int>(batches);
			state.sheet_index = 0;
			state.sheet_batch_size = batches[0];
			WriteFile();
		}

		public void SetModel3D() {
			ReOpen();
			Log.Write("ExportStateFile.SetModel3D");
			state.model3d = true;
			WriteFile();
		}

		public void SetViews() {
			ReOpen();
			Log.Write("ExportStateFile.SetViews");
			state.views = true;
			WriteFile();
		}
		public void SetSheetIndex(int i) {
			// The lock keeps calls to these index and batch-size setters on this instance from
			// interleaving their reload, change and write.
			lock (lockObject) {
				ReOpen();
				Log.Write("ExportStateFile.SetSheetIndex #" + i);
				state.sheet_index = i;
				WriteFile();
			}
		}
		public void IncrementSheetIndex() {
			lock (lockObject) {
				ReOpen();
				state.sheet_index++;
				Log.Write("ExportStateFile.SetSheetIndex #" + state.sheet_index);
				WriteFile();
			}
		}
		public void SetBatchSize(int i) {
			lock (lockObject) {
				ReOpen();
				Log.Write("ExportStateFile.SetBatchSize #" + i);
				state.sheet_batch_size = i;
				WriteFile();
			}
		}

		public void SetHasMoreSheets(bool value) {
			ReOpen();
			Log.Write("ExportStateFile.SetHasMoreSheets : " + value);
			state.has_more_sheets = value;
			WriteFile();
		}
		public void SetCommited(bool value) {
			ReOpen();
			Log.Write("ExportStateFile.SetCommited : " + value);
			state.commited = value;
			WriteFile();
		}

		public void SetErrorMessage(string msg) {
			ReOpen();
			state.userInfo = msg;
			WriteFile();
		}
		public void SetExistingSheets(List<string> lst) {
			ReOpen();
			state.existing_sheets = new List<string>(lst);
			WriteFile();
		}

		public void StatsAddDocReload(long tm) {
			ReOpen();
			state.sheetStats?.AddDocReload(tm);
			WriteFile();
		}
		public void StatsSetProgtess(float progress) {
			ReOpen();
			if (state.sheetStats != null)
				state.sheetStats.progress = progress;
			WriteFile();
		}
		public void StatsSetPSTimes(float tm_commit, float tm_sheets) {
			ReOpen();
			if (state.sheetStats != null) {
				state.sheetStats.tm_commit = tm_commit;
				state.sheetStats.tm_sheets = tm_sheets;
			}
			WriteFile();
		}
		public void StatsAddSheets(int count, long tm) {
			ReOpen();
			state.sheetStats?.AddSheets(count, tm);
			WriteFile();
		}
		public void StatsAddRevitRestart() {
			ReOpen();
			// Writes only when statistics exist; otherwise the reloaded state is not saved.
			if (state.sheetStats != null) {
				state.sheetStats.numRevitRestarts += 1;
				WriteFile();
			}
		}
		public void PrintSheetStats() {
			if (state.sheetStats == null) {
				Log.Write("SheetStats: null");
				return;
			}
			ReOpen();
			state.sheetStats.Print();
		}
	}
}
