/*
 * Keeps a full-text search index for one project in step with its sheets and CDE files. Each item
 * is wrapped as a document with a category, a UUID and a fingerprint. Each pass reads all
 * fingerprints from the index, matches by category and UUID to find stale records to remove, and
 * by category, fingerprint and UUID to find new or changed items whose content is loaded and
 * written. Sheets are reconciled on project load and then through dispatcher events, which are
 * dropped while the load pass runs. CDE files have their own pass over non-zero categories, and a
 * further pass builds missing sheet metas by downloading sheets and extracting their text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using amazon.lib.CDE;
using aux;
using FTS.Core;
using loader;
using ralveto;
using vim;

namespace fts
{
	public partial class FtsWrapper : IDisposable
	{
		/// <summary>
		/// Folder under the application cache path that holds the per-project index database files;
		/// see Create.
		/// </summary>
		private const string CacheFolder = ".cache";

		public delegate void FtsUpdatedEvent();

		/// <summary>
		/// Raised at the end of sheet event handling, also when the index call failed and was
		/// logged; it is skipped on a user cancel and during the load pass, and the load and CDE
		/// passes never raise it.
		/// </summary>
		public event FtsUpdatedEvent FtsUpdated;

		/// <summary>
		/// Stored as the integer Category of each index record; 0 marks project sheets, and the CDE
		/// pass treats any value above 0 as a CDE file.
		/// </summary>
		private enum FtsDocumentCategory
		{
			Evvirel = 0,
			CdeBox = 1,
			CdeSharepoint = 2
		}

		private partial class CdeFtsDocument : IFtsDocument, IFtsDocumentFingerprint
		{
			/// <summary>
			/// Fixed 20-byte buffer for a SHA-1 digest, held as a stack local so HashFromSha1 can
			/// read its start as a long without an allocation.
			/// </summary>
			private struct Sha1Bytes
			{
				public unsafe fixed byte value[20];
			}

			public string Uuid { get; }

			/// <summary>
			/// Box files use the first eight digest bytes and SharePoint files the UI version
			/// number; when it changes, the exact comparer treats the file as changed.
			/// </summary>
			public long Fingerprint { get; }

			public byte[] Content { get; private set; }

			public int Category { get; }

			/// <summary>
			/// Local cache path of the downloaded file version; ProcessCdeFilesAsync extracts the
			/// text from this file.
			/// </summary>
			public string CachedFilePath { get; }

			/// <summary>
			/// Picks the constructor by the runtime type of the item; any other type throws
			/// ArgumentException, which aborts the whole Select in ProcessCdeFilesAsync.
			/// </summary>
			public static CdeFtsDocument Create(ralveto.Project project, CDEBase.ICDEItem cdeFile)
			{
				if (cdeFile is Box.File)
				{
					Box.File mFile = cdeFile as Box.File;
					return new CdeFtsDocument(project, mFile);
				}
				if (cdeFile is SharePoint.SPFile)
				{
					SharePoint.SPFile val = cdeFile as SharePoint.SPFile;
					return new CdeFtsDocument(project, val);
				}
				throw new ArgumentException("Unknown cde file type");
			}

			private CdeFtsDocument(ralveto.Project project, Box.File file)
			{
				Uuid = file.id;
				ralveto.Project.CDEsCache cdEsCache = project.cdesCache;
				// The cache path includes the version id, so each version of a Box file has its
				// own cached copy.
				CachedFilePath = Box.GetCachedFilePath(cdEsCache, file.id, file.file_version.id);
				Fingerprint = HashFromSha1(file.file_version.sha1);
				Category = 1;
			}

			private CdeFtsDocument(ralveto.Project project, SharePoint.SPFile file)
			{
				Uuid = file.id;
				CachedFilePath = SharePoint.GetCachedFilePath(project, file.UniqueId, file.UIVersion.ToString());
				Fingerprint = file.UIVersion;
				Category = 2;
			}

			/// <summary>
			/// Content stays null until ProcessCdeFilesAsync sets the extracted text, which happens
			/// before the document is passed to AddOrUpdateAsync.
			/// </summary>
			public void SetContent(byte[] content)
			{
				Content = content;
			}

			internal static byte HexDigitValue(char c)
			{
				// Maps one lowercase hex digit to its value: below ':' it is a digit and 48 ('0')
				// is subtracted, otherwise 87 is subtracted, so 'a' (97) gives 10 and 'f' (102)
				// gives 15.
				return (byte)(c - (c < ':' ? 48 : 87));
			}

			/// <summary>
			/// The lowercase hex SHA-1 read into its 20 bytes; the first eight, as a long, are the
			/// fingerprint, so a new file version reindexes the file.
			/// </summary>
			private static unsafe long HashFromSha1(string sha1)
			{
				Sha1Bytes bytes = default;
				// Each byte takes two characters, high nibble first, e.g. "3f" gives 3 << 4 | 15 =
				// 63; the loop stops at 20 bytes or when the string runs out, leaving the
				// remaining bytes zero.
				for (int i = 0; i < 20 && 2 * i + 1 < sha1.Length; i++)
					bytes.value[i] = (byte)((HexDigitValue(sha1[2 * i]) << 4) | HexDigitValue(sha1[2 * i + 1]));
				// The long is read in machine byte order from the first eight bytes of the buffer.
				return *(long*)bytes.value;
			}
		}

		/// <summary>
		/// Matches by category and UUID only, so a record counts as present even when its content
		/// version differs; the passes use it to find records to remove.
		/// </summary>
		private class FtsDocumentUuidComparer : IEqualityComparer<IFtsDocumentFingerprint>
		{
			public bool Equals(IFtsDocumentFingerprint left, IFtsDocumentFingerprint right)
			{
				return left.Category == right.Category && left.Uuid == right.Uuid;
			}

			public int GetHashCode(IFtsDocumentFingerprint value)
			{
				// Standard 17/31 hash combine over the same fields Equals compares; the arithmetic
				// wraps on overflow in the default unchecked context.
				int result = 17;
				int num = 31;
				int num2 = result * num + value.Category.GetHashCode();
				num2 = num2 * num + value.Uuid.GetHashCode();
				return num2;
			}
		}

		/// <summary>
		/// Also requires the fingerprint to agree, so Except with this comparer leaves only the
		/// items that are new or whose content changed.
		/// </summary>
		private class FtsDocumentExactComparer : IEqualityComparer<IFtsDocumentFingerprint>
		{
			public bool Equals(IFtsDocumentFingerprint left, IFtsDocumentFingerprint right)
			{
				return left.Category == right.Category && left.Fingerprint == right.Fingerprint && left.Uuid == right.Uuid;
			}

			public int GetHashCode(IFtsDocumentFingerprint value)
			{
				int result = 17;
				int num = 31;
				int num2 = result * num + value.Category.GetHashCode();
				num2 = num2 * num + value.Fingerprint.GetHashCode();
				num2 = num2 * num + value.Uuid.GetHashCode();
				return num2;
			}
		}

		/// <summary>
		/// Wraps a project sheet whose index content is its meta file; the fingerprint is the meta
		/// location hash, so sheets that share one hash share the loaded content.
		/// </summary>
		private class SheetFtsDocument : IFtsDocument, IFtsDocumentFingerprint
		{
			/// <summary>
			/// One slot per fingerprint, shared by all documents with that fingerprint in
			/// LoadContentsAsync.
			/// </summary>
			private class ContentDictItem
			{
				public byte[] Content;

				public SemaphoreSlim Semaphore;
			}

			private byte[] _content;

			public ralveto.Project.IDocument Document { get; }

			public string Uuid { get; }

			public long Fingerprint { get; }

			public int Category => 0;

			/// <summary>
			/// True when no meta path is set or the meta file exists; false only when a path is set
			/// but the file is missing.
			/// </summary>
			public bool HasValidMeta
			{
				get
				{
					string text = Document.Body.FullLocalPath(ralveto.Project.ContentSubtype.Meta);
					if (text == null)
					{
						return true;
					}
					return File.Exists(text);
				}
			}

			private string MetaFilePath => Document.Body.FullLocalPath(ralveto.Project.ContentSubtype.Meta);

			public string MetaFileName => Path.GetFileName(MetaFilePath);

			public SheetFtsDocument(ralveto.Project.IDocument sheet)
			{
				Document = sheet;
				Uuid = Document.UUID;
				// The meta hash is cast to long, and comparisons against stored fingerprints use
				// that long value.
				Fingerprint = (long)Document.Body.GetLocation(ralveto.Project.ContentSubtype.Meta).hash;
			}

			/// <summary>
			/// Reads at most once, and later calls keep the first result; ReadMetaContent returns
			/// an empty array instead of null on failure, so content is always set afterwards.
			/// </summary>
			public void LoadContent()
			{
				if (_content == null)
				{
					_content = ReadMetaContent(Document);
				}
			}

			private void SetContent(byte[] content)
			{
				_content = content;
			}

			/// <summary>
			/// Throws until LoadContent or LoadContentsAsync has run, so documents must be loaded
			/// before they go to the index.
			/// </summary>
			public byte[] Content
			{
				get
				{
					if (_content != null)
					{
						return _content;
					}
					throw new InvalidOperationException();
				}
			}

			public static async Task LoadContentsAsync(IReadOnlyList<SheetFtsDocument> documents)
			{
				// One slot per distinct fingerprint; the semaphore starts with a single permit, so
				// only the first task for a hash can enter while its content is unread.
				Dictionary<long, ContentDictItem> dataByHash = documents.Select((SheetFtsDocument item) => item.Fingerprint).Distinct().ToDictionary((long item) => item, (long _) => new ContentDictItem
				{
					Semaphore = new SemaphoreSlim(1, 1000)
				});
				Task[] array = new Task[documents.Count];
				for (int i = 0; i < array.Length; i++)
				{
					SheetFtsDocument document = documents[i];
					long hash = document.Fingerprint;
					// Each document gets its own pool task, so documents with different hashes
					// load in parallel.
					array[i] = Task.Run(async delegate
					{
						ContentDictItem dictItem = dataByHash[hash];
						SemaphoreSlim semaphore = dictItem.Semaphore;
						await semaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
						// Content is already present, so another task loaded it: this task shares
						// that array and hands on one permit.
						if (dictItem.Content != null)
						{
							document.SetContent(dictItem.Content);
							semaphore.Release();
						}
						else
						{
							document.LoadContent();
							dictItem.Content = document.Content;
							// The loading task opens the gate: releasing 1000 permits lets every
							// waiting task for this hash enter and copy the array instead of
							// reading the file again.
							semaphore.Release(1000);
						}
					});
				}
				await Task.WhenAll(array).ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		private readonly ralveto.Project _project;

		private readonly FtsConnection _fts;

		private bool _isDisposed;

		/// <summary>
		/// True while ProcessSheetsOnProjectLoadAsync runs; added and changed sheet events are
		/// dropped then, but removal events still apply.
		/// </summary>
		private bool _ignoreAddedDocumentsEventHandler;

		/// <summary>
		/// The comparers hold no state, so one shared instance of each serves every pass.
		/// </summary>
		private static readonly FtsDocumentUuidComparer ftsDocumentUuidComparer = new FtsDocumentUuidComparer();

		private static readonly FtsDocumentExactComparer ftsDocumentExactComparer = new FtsDocumentExactComparer();

		/// <summary>
		/// Takes ownership of the connection, which Dispose closes; with subscribeProjectEvents
		/// false, the index changes only through explicit calls.
		/// </summary>
		public FtsWrapper(ralveto.Project prj, FtsConnection fts, bool subscribeProjectEvents = true)
		{
			_project = prj;
			_fts = fts;
			if (subscribeProjectEvents)
			{
				LSingleton<SheetsEventDispatcher>.Instance.OnRemovedSheets += OnSheetsRemoved;
				LSingleton<SheetsEventDispatcher>.Instance.OnAddedSheets += OnSheetsAdded;
				LSingleton<SheetsEventDispatcher>.Instance.OnChangedSheetsBody += OnChangedSheetsBody;
			}
		}

		/// <summary>
		/// Uses the project uuid, or a hash of the title when none is set; e.g. uuid "abc" gives
		/// "abc.db".
		/// </summary>
		private static string GetFtsDbFileName(ralveto.Project prj)
		{
			string text = prj.Params.uuid;
			if (text == null)
			{
				text = Hash.Long(prj.Title).ToString();
			}
			return text + ".db";
		}

		/// <summary>
		/// Returns null when the connection cannot be opened, so callers must check for null; the
		/// error is only logged.
		/// </summary>
		public static FtsWrapper Create(ralveto.Project prj, bool subscribeProjectEvents)
		{
			string ftsDbFileName = GetFtsDbFileName(prj);
			string filePath = Path.Combine(AppEntryPointBase.Instance.CachePath, CacheFolder, ftsDbFileName);
			FtsConnection fts;
			try
			{
				fts = FtsConnectionFactory.Create(filePath);
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return null;
			}
			return new FtsWrapper(prj, fts, subscribeProjectEvents);
		}

		/// <summary>
		/// Second and later calls do nothing; the handlers are removed even if they were never
		/// added, which is a no-op for events.
		/// </summary>
		public void Dispose()
		{
			if (_isDisposed)
			{
				return;
			}
			_isDisposed = true;
			LSingleton<SheetsEventDispatcher>.Instance.OnRemovedSheets -= OnSheetsRemoved;
			LSingleton<SheetsEventDispatcher>.Instance.OnAddedSheets -= OnSheetsAdded;
			LSingleton<SheetsEventDispatcher>.Instance.OnChangedSheetsBody -= OnChangedSheetsBody;
			_fts.Dispose();
		}

		/// <summary>
		/// A failed search is logged and returns an empty list, so to callers it looks the same as
		/// no matches.
		/// </summary>
		public async Task<IEnumerable<string>> GetDocIdsByTextAsync(string text)
		{
			try
			{
				Log.Write("Get sheets by fts");
				return await _fts.GetKeysByContentAsync(text);
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return new List<string>();
			}
		}

		private static bool DocIsSuitableSheet(ralveto.Project.IDocument doc)
		{
			ralveto.Project.Sheet sheet = doc as ralveto.Project.Sheet;
			if (sheet != null)
			{
				return IsSuitableSheet(sheet);
			}
			return false;
		}

		/// <summary>
		/// Selects sheets already marked for the index: vector, not from a CDE provider, fts flag
		/// set, with non-empty sheet and meta content.
		/// </summary>
		private static bool IsSuitableSheet(ralveto.Project.Sheet sheet)
		{
			ralveto.Project.SheetContent body = sheet.body;
			if (sheet.IsVector() && sheet.CdeProvider == null && body.location.fts)
			{
				int indexBySubtype = body.GetIndexBySubtype(ralveto.Project.ContentSubtype.Sheet);
				if (!body.IsEmpty(indexBySubtype))
				{
					indexBySubtype = body.GetIndexBySubtype(ralveto.Project.ContentSubtype.Meta);
					return !body.IsEmpty(indexBySubtype);
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// The opposite test on the fts flag selects sheets that still need a meta; here only the
		/// sheet content must be present.
		/// </summary>
		public static bool IsSuitableSheetForIndexing(ralveto.Project.Sheet sheet)
		{
			ralveto.Project.SheetContent body = sheet.body;
			if (sheet.IsVector() && sheet.CdeProvider == null && !body.location.fts)
			{
				int indexBySubtype = body.GetIndexBySubtype(ralveto.Project.ContentSubtype.Sheet);
				return !body.IsEmpty(indexBySubtype);
			}
			return false;
		}

		/// <summary>
		/// Async void, so nothing awaits it; errors from RemoveByKeyAsync are caught here, and the
		/// UUID list is copied before the await.
		/// </summary>
		private async void OnSheetsRemoved(PooledReadonlySheetCollection sheets)
		{
			List<string> uuids = sheets.list.Select((ralveto.Project.Sheet doc) => doc.UUID).ToList();
			using (sheets.counter.Use())
			{
				try
				{
					Log.Write("Remove sheets from fts cache due to sheets deletion event");
					await _fts.RemoveByKeyAsync(uuids);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}
				this.FtsUpdated?.Invoke();
			}
		}

		private async void OnSheetsAdded(PooledReadonlySheetCollection sheetsAdded)
		{
			await OnSheetsAddedOrUpdated(sheetsAdded);
		}

		private async void OnChangedSheetsBody(PooledReadonlySheetCollection sheets)
		{
			await OnSheetsAddedOrUpdated(sheets);
		}

		/// <summary>
		/// Reconciles one batch: finds changed suitable sheets, requests their metas, loads and
		/// writes them, then removes records for sheets that are no longer suitable or have no meta
		/// file.
		/// </summary>
		private async Task OnSheetsAddedOrUpdated(PooledReadonlySheetCollection sheets)
		{
			if (_ignoreAddedDocumentsEventHandler)
			{
				return;
			}
			using (sheets.counter.Use())
			{
				List<SheetFtsDocument> sheetFtsDocuments = sheets.list.Where(IsSuitableSheet).Select((ralveto.Project.Sheet doc) => new SheetFtsDocument(doc)).ToList();
				// Fetches the fingerprints of every record and keeps category 0, so CDE records
				// never count as matches for sheets.
				IReadOnlyList<IFtsDocumentFingerprint> arg = await _fts.GetAllFingerprintsAsync(ProjectHelperShared.ProjectOrAppCancellationToken);
				List<IFtsDocumentFingerprint> evvirelSheetsFingerprintsInFts = arg.Where((IFtsDocumentFingerprint item) => item.Category == 0).ToList();
				// The exact comparer leaves sheets that are new or whose meta hash changed; the
				// cast holds because the first sequence holds only SheetFtsDocument items.
				List<SheetFtsDocument> changedFtsDocuments = sheetFtsDocuments.Except<IFtsDocumentFingerprint>(evvirelSheetsFingerprintsInFts, ftsDocumentExactComparer).Cast<SheetFtsDocument>().ToList();
				IEnumerable<SheetFtsDocument> absentFts;
				if (changedFtsDocuments.Count > 0)
				{
					// Metas for the changed sheets are requested before HasValidMeta is checked; a
					// user cancel ends the handler without raising FtsUpdated.
					ResultInfo resultInfo = await vim.AppOp.Exec.Project("RequestSheetsMeta", (vim.AppOp.Context ctx) => RevisionControl.RequestSheetsMetaAsync(ctx, null, _project, changedFtsDocuments.Select((SheetFtsDocument item) => item.Document).ToList()), RevisionControl.ProcessAsyncExceptionInfo);
					if (resultInfo.IsUserCancel)
					{
						return;
					}
					List<SheetFtsDocument> changedFtsDocsWithValidMeta = changedFtsDocuments.Where((SheetFtsDocument item) => item.HasValidMeta).ToList();
					// Two or more documents use the parallel loader that shares content by hash; a
					// single document is read directly.
					if (changedFtsDocsWithValidMeta.Count > 1)
					{
						await SheetFtsDocument.LoadContentsAsync(changedFtsDocsWithValidMeta);
					}
					else if (changedFtsDocsWithValidMeta.Count == 1)
					{
						changedFtsDocsWithValidMeta[0].LoadContent();
					}
					if (changedFtsDocsWithValidMeta.Count > 0)
					{
						Log.Write("Add/update sheets to fts cache due to sheets update event");
						try
						{
							await _fts.AddOrUpdateAsync(changedFtsDocsWithValidMeta);
						}
						catch (Exception ex)
						{
							Log.Write(ex.ToString());
						}
					}
					// Changed sheets whose meta file is still missing; they are logged here and
					// removed from the index below.
					absentFts = changedFtsDocuments.Except(changedFtsDocsWithValidMeta).ToList();
					StringBuilder builder = new StringBuilder();
					foreach (SheetFtsDocument item in absentFts)
					{
						builder.AppendLine("Absent meta file " + item.MetaFileName + " for sheet " + item.Uuid);
					}
					Log.Write(builder.ToString());
				}
				else
				{
					absentFts = Array.Empty<SheetFtsDocument>();
				}
				// Sheets in this batch that are no longer suitable but still have a record, such
				// as a sheet whose fts flag was cleared, plus the sheets with no meta file.
				List<string> uuidsToRemove = sheets.list.Select((ralveto.Project.Sheet item) => item.UUID).Except(sheetFtsDocuments.Select((SheetFtsDocument item) => item.Uuid)).Intersect(evvirelSheetsFingerprintsInFts.Select((IFtsDocumentFingerprint item) => item.Uuid))
					.Concat(absentFts.Select((SheetFtsDocument item) => item.Uuid))
					.ToList();
				if (uuidsToRemove.Count > 0)
				{
					Log.Write("Remove sheets from fts cache due to sheets update event");
					try
					{
						await _fts.RemoveByKeyAsync(uuidsToRemove);
					}
					catch (Exception ex2)
					{
						Log.Write(ex2.ToString());
					}
				}
				this.FtsUpdated?.Invoke();
			}
		}

		/// <summary>
		/// Each failure path logs and returns an empty array, never null, so Content is set after
		/// LoadContent.
		/// </summary>
		private static byte[] ReadMetaContent(ralveto.Project.IDocument sheet)
		{
			string uUID = sheet.UUID;
			string text = sheet.Body.FullLocalPath(ralveto.Project.ContentSubtype.Meta);
			if (text == null)
			{
				Log.Write("No Meta for sheet " + uUID);
				return new byte[0];
			}
			if (!File.Exists(text))
			{
				Log.Write("Meta file does not exist");
				return new byte[0];
			}
			byte[] array = ReadMetaContent(text);
			if (array == null)
			{
				Log.Write("Error reading Meta content for sheet " + uUID);
				array = new byte[0];
			}
			else if (array.Length == 0)
			{
				Log.Write("Empty Meta for sheet " + uUID);
			}
			// A trailing zero byte is replaced with a space (32) so stored content does not end in
			// NUL; e.g. bytes 41 42 00 become 41 42 20.
			if (array.Length != 0 && array[array.Length - 1] == 0)
			{
				array[array.Length - 1] = 32;
			}
			return array;
		}

		/// <summary>
		/// Returns null on any exception so the caller can log which sheet failed.
		/// </summary>
		private static byte[] ReadMetaContent(string metaPath)
		{
			try
			{
				SheetText.LoadFromFile(metaPath, out var metaContent);
				return metaContent;
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return null;
			}
		}

		public async Task ProcessSheetsOnProjectLoadAsync(IReadOnlyCollection<ralveto.Project.Sheet> sheetsInProject)
		{
			// The sheet event handlers are suppressed while the full reconciliation runs, so that
			// events raised during load do not index the same sheets a second time. If the work
			// inside throws, the flag is still reset.
			_ignoreAddedDocumentsEventHandler = true;
			try
			{
			// The document list is built before Task.Run; the index work itself then runs on the
			// thread pool.
			List<SheetFtsDocument> ftsDocInProject = sheetsInProject.Where(IsSuitableSheet).Select((ralveto.Project.Sheet sheet) => new SheetFtsDocument(sheet)).ToList();
			await Task.Run(async delegate
			{
				List<IFtsDocumentFingerprint> evvirelSheetsFingerprintsInFts = (await _fts.GetAllFingerprintsAsync(ProjectHelperShared.ProjectOrAppCancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Where((IFtsDocumentFingerprint item) => item.Category == 0).ToList();
				List<SheetFtsDocument> list = ftsDocInProject.Except<IFtsDocumentFingerprint>(evvirelSheetsFingerprintsInFts, ftsDocumentExactComparer).Cast<SheetFtsDocument>().ToList();
				Stopwatch stopwatch = Stopwatch.StartNew();
				if (list.Count > 1)
				{
					await SheetFtsDocument.LoadContentsAsync(list).ConfigureAwait(continueOnCapturedContext: false);
				}
				else if (list.Count == 1)
				{
					list[0].LoadContent();
				}
				Log.Write($"ProcessSheetsOnProjectLoadAsync LoadContent {stopwatch.ElapsedMilliseconds}");
				stopwatch.Restart();
				if (list.Count > 0)
				{
					Log.Write("Add sheets to fts cache");
					try
					{
						await _fts.AddOrUpdateAsync(list).ConfigureAwait(continueOnCapturedContext: false);
						Log.Write($"ProcessSheetsOnProjectLoadAsync AddOrUpdateAsync {stopwatch.ElapsedMilliseconds}");
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
					}
				}
				// Records whose UUID matches no suitable sheet are deleted; a sheet whose
				// fingerprint changed still matches by UUID and is kept, since it was just
				// rewritten.
				List<string> ftsToRemove = evvirelSheetsFingerprintsInFts.Except(ftsDocInProject, ftsDocumentUuidComparer).Select((IFtsDocumentFingerprint ftsDoc) => ftsDoc.Uuid).ToList();
				stopwatch.Restart();
				if (ftsToRemove.Count > 0)
				{
					Log.Write("Remove sheets from fts cache");
					try
					{
						await _fts.RemoveByKeyAsync(ftsToRemove).ConfigureAwait(continueOnCapturedContext: false);
						Log.Write($"ProcessSheetsOnProjectLoadAsync RemoveByKeyAsync {stopwatch.ElapsedMilliseconds}");
					}
					catch (Exception ex2)
					{
						Log.Write(ex2.ToString());
					}
				}
			});
			}
			finally
			{
				_ignoreAddedDocumentsEventHandler = false;
			}
		}

		/// <summary>
		/// Builds one document per item; an unknown item type throws from Create before any index
		/// work starts.
		/// </summary>
		public async Task ProcessCdeFilesAsync(ralveto.Project project, IReadOnlyList<CDEBase.ICDEItem> cdeFiles, IProgress<float> progress)
		{
			List<CdeFtsDocument> source = cdeFiles.Select((CDEBase.ICDEItem item) => CdeFtsDocument.Create(project, item)).ToList();
			await ProcessCdeFilesAsync(source, progress);
		}

		private async Task ProcessCdeFilesAsync(IReadOnlyList<CdeFtsDocument> cdeFileDocsInProject, IProgress<float> progress)
		{
			IReadOnlyList<IFtsDocumentFingerprint> ftsFingerprints = await _fts.GetAllFingerprintsAsync(ProjectHelperShared.ProjectOrAppCancellationToken);
			// Every non-zero category is a CDE store. Evvirel sheets (category 0) are left alone
			// by this pass.
			List<IFtsDocumentFingerprint> cdeSheetsFingerprintsInFts = ftsFingerprints.Where((IFtsDocumentFingerprint item) => item.Category > 0).ToList();
			// CDE records whose UUID is not in the given list are removed first; records that are
			// listed but outdated are overwritten by AddOrUpdateAsync below.
			List<string> list = cdeSheetsFingerprintsInFts.Except(cdeFileDocsInProject, ftsDocumentUuidComparer).Select((IFtsDocumentFingerprint ftsDoc) => ftsDoc.Uuid).ToList();
			if (list.Count > 0)
			{
				Log.Write("Remove cde doc records from fts cache");
				try
				{
					await _fts.RemoveByKeyAsync(list);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}
			}
			List<CdeFtsDocument> cdeFileDocsToUpdateInFts = cdeFileDocsInProject.Except<IFtsDocumentFingerprint>(cdeSheetsFingerprintsInFts, ftsDocumentExactComparer).Cast<CdeFtsDocument>()
				.ToList();
			if (cdeFileDocsToUpdateInFts.Count > 0)
			{
				int tasksFinished = 0;
				// One extra step keeps the per-file reports below 1; e.g. three files report 1/4,
				// 2/4 and 3/4, and the final Report(1f) completes it.
				int totalTasks = cdeFileDocsToUpdateInFts.Count + 1;
				// Yields so the caller resumes before text extraction starts.
				await Task.Yield();
				await Task.WhenAll(cdeFileDocsToUpdateInFts.Select(async delegate(CdeFtsDocument cdeFtsDocument)
					{
						// All files are extracted concurrently, and each task sets the content of
						// its own document.
						byte[] content = await VectorDocumentProcessor.Instance.GetDocumentTextsAsync(cdeFtsDocument.CachedFilePath, -1);
						cdeFtsDocument.SetContent(content);
						IProgress<float> progress3 = progress;
						int num = tasksFinished + 1;
						tasksFinished = num;
						progress3.Report((float)num / (float)totalTasks);
					}).ToList());
				Log.Write("Add cde docs records to fts cache");
				try
				{
					await _fts.AddOrUpdateAsync(cdeFileDocsToUpdateInFts);
				}
				catch (Exception ex2)
				{
					Log.Write(ex2.ToString());
				}
			}
			// Also reported when nothing needed updating, so progress always ends at 1 here.
			progress.Report(1f);
		}

		/// <summary>
		/// Turns the loader's callbacks into a task: success completes with the load result, and
		/// each failure callback logs the sheet name, the external uuid and a reason, then
		/// completes with null.
		/// </summary>
		private static Task<FileLoadResult?> DownloadSheet(ralveto.Project.Sheet sheet)
		{
			ProgressAsync progress = new ProgressAsync(null, false);
			TaskCompletionSource<FileLoadResult?> tcs = new TaskCompletionSource<FileLoadResult?>();
			void ErrorHandle(string reason)
			{
				string text = sheet.Name() + " (" + sheet.external_uuid + ")";
				Log.Write("Failed to download sheet " + text + ": " + reason);
				tcs.SetResult(null);
			}
			EmbeddedDocumentFileLoader<ICdeFileResult> embeddedDocumentFileLoader = new EmbeddedDocumentFileLoader<ICdeFileResult>(new SheetDocFileLoader(sheet, progress));
			embeddedDocumentFileLoader.OnSuccess += delegate(FileLoadResult loadRes)
			{
				tcs.SetResult(loadRes);
			};
			embeddedDocumentFileLoader.OnOffline += delegate(FileLoadResult? a, Action b)
			{
				ErrorHandle(Helper.DownloadFileError_Offline(null));
			};
			embeddedDocumentFileLoader.OnBodyNull += delegate
			{
				ErrorHandle(Helper.SheetError_BodyNull(null));
			};
			embeddedDocumentFileLoader.OnNoAccess += delegate(FileLoadResult? a, Action b)
			{
				ErrorHandle(Helper.DownloadFileError_NoAccess(null));
			};
			embeddedDocumentFileLoader.OnNoLogin += delegate(FileLoadResult? a, Action b)
			{
				ErrorHandle(Helper.DownloadFileError_Unexpected(null, "Unknown CDE"));
			};
			embeddedDocumentFileLoader.OnServerError += delegate(FileLoadResult? a, Action b)
			{
				ErrorHandle(Helper.DownloadFileError_Server(null, null));
			};
			embeddedDocumentFileLoader.OnUnknownError += delegate(string reason)
			{
				ErrorHandle(Helper.DownloadFileError_Unexpected(null, reason));
			};
			embeddedDocumentFileLoader.Load();
			return tcs.Task;
		}

		public async Task GenerateMetasForSheetsInProject(ralveto.Project project, IProgress<float> progress)
		{
			// Returns at once on the main revision, with no progress report; an empty sheet list
			// below also returns without one.
			if (project.CurrentProjectRevIsMain())
			{
				Log.Write("Creating sheet meta in Main branch is meaningless.");
				return;
			}
			List<ralveto.Project.Sheet> allPlainVectorSheets = project.GetListSheets(true, null).Where(IsSuitableSheetForIndexing).ToList();
			if (allPlainVectorSheets.Count == 0)
			{
				return;
			}
			List<ralveto.Project.Sheet> downloadedSheets = allPlainVectorSheets.Where((ralveto.Project.Sheet sheet) => sheet.Body.IsLocalExist(ralveto.Project.ContentSubtype.Sheet)).ToList();
			List<ralveto.Project.Sheet> sheetsToDownload = allPlainVectorSheets.Except(downloadedSheets).ToList();
			int downloadsTotal = sheetsToDownload.Count;
			int downloadsFinished = 0;
			int updateMetaTasksTotal = allPlainVectorSheets.Count;
			int updateMetaTasksFinished = 0;
			// Downloads and meta updates each weigh 0.5; e.g. 2 downloads among 5 sheets give
			// totalWeight 1 + 2.5 = 3.5, and a failed download never adds its meta step, so only
			// the final Report(1f) then reaches 1.
			float totalWeight = (float)downloadsTotal * 0.5f + (float)updateMetaTasksTotal * 0.5f;
			async Task CreateMetaForLoadedSheet(ralveto.Project.Sheet sheet)
			{
				FileLoadResult? fileLoadResult = await DownloadSheet(sheet);
				int num = downloadsFinished + 1;
				downloadsFinished = num;
				ReportProgress();
				if (fileLoadResult.HasValue)
				{
					// A meta is built only when the download returned a result; after a failed
					// download the sheet is left unchanged.
					await UpdateMeta(sheet);
				}
			}
			async Task UpdateMeta(ralveto.Project.Sheet sheet)
			{
				byte[] documentTexts = await VectorDocumentProcessor.Instance.GetDocumentTextsAsync(sheet.LocalPath, sheet.PageNumber);
				// Non-empty text is written to a new, uniquely named file in the cache path, which
				// is passed to CreateMeta; empty text calls CreateMeta with null.
				if (documentTexts.Length != 0)
				{
					string text = Path.Combine(Singleton<AppEntryPointBase>.Instance.CachePath, Guid.NewGuid().ToString());
					SheetText.StoreToFile(text, documentTexts);
					sheet.CreateMeta(text);
				}
				else
				{
					sheet.CreateMeta(null);
				}
				int num = updateMetaTasksFinished + 1;
				updateMetaTasksFinished = num;
				ReportProgress();
			}
			void ReportProgress()
			{
				progress.Report(((float)downloadsFinished * 0.5f + (float)updateMetaTasksFinished * 0.5f) / totalWeight);
			}
			await Task.Yield();
			// Sheets not yet on disk download first and then update their meta, while local sheets
			// go straight to UpdateMeta; all run concurrently.
			List<Task> list = sheetsToDownload.Select(CreateMetaForLoadedSheet).ToList();
			list.AddRange(downloadedSheets.Select(UpdateMeta));
			await Task.WhenAll(list);
			progress.Report(1f);
		}
	}
}
