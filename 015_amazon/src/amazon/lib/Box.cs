// Box as the cloud-project code and the viewer call it: login state as AccountManager sets it (Box.setLogged
// beside Procore.setLogged and Forge.setLogged; the provider is BoxInstance, a CDEBase that keeps the
// logins itself), Box API 2.0 items (folder / file / version JSON as Box answers it), their cache in the
// project's CDE cache (boxFolderInfo / boxFileInfo / boxFileVersions bodies, as Procore caches its items)
// and the downloads of file versions into <cache>/box/<file id>_<version id>.
// Calls go through BoxInstance (token from the server's box/token/information, Bearer header) to URL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Notifier.protocol;
using vim;
using vim.AppOp;

namespace amazon.lib
{
	public static class Box
	{
		public const string ExternalServiceName = "box";

		/// <summary>Box API root; every item request is made under it.</summary>
		public static string URL { get; set; } = "https://api.box.com/2.0/";

		// fields the gallery reads from a folder's entries (dates, size, who changed it)
		const string ItemFields = "type,id,name,etag,sequence_id,size,description,created_at,modified_at,content_created_at,content_modified_at,created_by,modified_by,parent,path_collection,file_version,extension";

		internal static void setLogged(bool In, string name, string login)
		{
			// logged out: every Box login goes (AccountManager passes no name then)
			if (In) BoxInstance.Instance.setLogged(ExternalServiceOperation.Status.ACTIVE, name, login);
			else BoxInstance.Instance.ResetAllLogins();
		}

		public static bool IsLoggedIn => BoxInstance.Instance.IsLoggedIn;
		public static string UserName => BoxInstance.Instance.UserName;
		public static string UserLogin => BoxInstance.Instance.UserLogin;
		public static event Action OnLoggedIn { add => BoxInstance.Instance.OnLoggedIn += value; remove => BoxInstance.Instance.OnLoggedIn -= value; }
		public static event Action OnLoggedOut { add => BoxInstance.Instance.OnLoggedOut += value; remove => BoxInstance.Instance.OnLoggedOut -= value; }

		public static string LoggedInUrl() => BoxInstance.Instance.LoggedInUrl();
		public static void RequestLoggedOut(Action<ResultInfo> answer) => BoxInstance.Instance.RequestLoggedOut(answer);

		public static void RequestAttachCurrentProjectToBox(vim.ProjectExternalLinks.Shortcut shortcut, Action<ResultInfo> answer)
			=> BoxInstance.Instance.RequestAttach(shortcut, answer);
		public static void RequestAddShortcutCurrentProjectToBox(vim.ProjectExternalLinks.Shortcut shortcut, Action<ResultInfo> answer)
			=> BoxInstance.Instance.RequestAddShortcutCurrentProject(new[] { shortcut }, answer);
		public static void RequestRemoveShortcutCurrentProjectToBox(vim.ProjectExternalLinks.Shortcut shortcut, Action<ResultInfo> answer)
			=> BoxInstance.Instance.RequestRemoveShortcutCurrentProject(new[] { shortcut }, answer);

		#region items (Box API 2.0 JSON)
		public class User : CDE.CDEBase.User
		{
			[JsonProperty("type")] string _type;
			[JsonProperty("id")] string _id;
			[JsonProperty("name")] string _name;
			[JsonProperty("login")] string _login;
			[JsonIgnore] public override string type => _type;
			[JsonIgnore] public override string id => _id;
			[JsonIgnore] public override string name => _name;
			[JsonIgnore] public override string login => _login;
		}

		static DateTime? parseDate(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var tm) ? tm : (DateTime?)null;
		}

		public class ItemShort : CDE.CDEBase.ICDEItem
		{
			public string type { get; set; }
			public string id { get; set; }
			public string name { get; set; }
			public string etag { get; set; }
			public string sequence_id { get; set; }
			public long size { get; set; }
			public string description { get; set; }
			public string created_at { get; set; }
			public string modified_at { get; set; }
			public string content_created_at { get; set; }
			public string content_modified_at { get; set; }
			public User created_by { get; set; }
			public User modified_by { get; set; }
			public ItemShort parent { get; set; }
			public PathCollection path_collection { get; set; }
			public FileVersion file_version { get; set; }

			[JsonIgnore] public DateTime? CreatedAt => parseDate(created_at);
			[JsonIgnore] public DateTime? ModifiedAt => parseDate(modified_at);
			[JsonIgnore] public DateTime? ContentCreatedAt => parseDate(content_created_at);
			[JsonIgnore] public DateTime? ContentModifiedAt => parseDate(content_modified_at);
			[JsonIgnore] public string ParentId => parent?.id;
			[JsonIgnore] public bool IsFolder => type == "folder";
		}

		public class PathCollection
		{
			public int total_count { get; set; }
			public List<ItemShort> entries { get; set; } = new List<ItemShort>();
		}

		public class ItemCollection
		{
			public int total_count { get; set; }
			public int offset { get; set; }
			public int limit { get; set; }
			public List<ItemShort> entries { get; set; } = new List<ItemShort>();
		}

		public class Folder : ItemShort
		{
			public ItemCollection item_collection { get; set; }
		}

		public class File : ItemShort
		{
			public string extension { get; set; }
			public string sha1 { get; set; }
		}

		public class FileVersionShort
		{
			public string type { get; set; } = "file_version";
			public string id { get; set; }
			public string sha1 { get; set; }
		}

		public class FileVersion : FileVersionShort
		{
			public string name { get; set; }
			public long? size { get; set; }
			public string created_at { get; set; }
			public string modified_at { get; set; }
			public User modified_by { get; set; }
			[JsonIgnore] public DateTime? CreatedAt => parseDate(created_at);
			[JsonIgnore] public DateTime? ModifiedAt => parseDate(modified_at);
		}

		/// <summary>A file's earlier versions (Box lists them newest first, without the current one).</summary>
		public class VersionCollection
		{
			public int total_count { get; set; }
			public List<FileVersion> entries { get; set; } = new List<FileVersion>();
		}

		/// <summary>Asked, while the offline files download, whether a file that failed is skipped.</summary>
		public interface ISkipContentProgressReporter
		{
			Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, ItemShort item_short, FileVersionShort file_version, ResultInfo resInfo);
		}
		#endregion

		#region requests
		static void deliver(bool answerToMainThread, Action action)
		{
			if (answerToMainThread) MainThreadActions.Add(action);
			else action();
		}

		static T parse<T>(string body) where T : class
		{
			if (string.IsNullOrEmpty(body)) return null;
			try { return JsonConvert.DeserializeObject<T>(body); }
			catch (JsonException ex) { Log.Write("Box: bad answer: " + ex.Message); return null; }
		}

		static void cacheBody<TRow>(ralveto.Project project, Func<SQLite.SQLiteConnection, TRow> find, Func<TRow> create, Action<TRow> set) where TRow : new()
		{
			if (!CDE.CDEBase.IsProjectOk(project)) return;
			project.cdesCache.try_transaction_commit(dbc =>
			{
				var row = find(dbc);
				bool isNew = row == null;
				if (isNew) row = create();
				set(row);
				if (isNew) dbc.Insert(row); else dbc.Update(row);
				return ResultInfo.Ok;
			});
		}

		static string cachedBody(ralveto.Project project, Func<SQLite.SQLiteConnection, string> read)
		{
			string body = null;
			if (CDE.CDEBase.IsProjectOk(project))
				project.cdesCache.try_transaction_rollback(dbc => { body = read(dbc); return ResultInfo.Ok; });
			return body;
		}

		public static async Task<(ralveto.Project project, ResultInfo resInfo, Folder folder)> RequestFolderInfoAsync(ralveto.Project project, string folder_id)
		{
			var (resInfo, response) = await BoxInstance.Instance.GetAsync(project, $"{URL}folders/{folder_id}?fields={ItemFields},item_collection").ConfigureAwait(false);
			Folder folder = null;
			if (resInfo.IsOk)
			{
				folder = parse<Folder>(response);
				if (folder == null) return (project, new ResultInfo(Result.BadResponse, "Box.RequestFolderInfo: parse response"), null);
				cacheBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFolderInfo>().Where(r => r.folder_id == folder_id).FirstOrDefault(),
					() => new ralveto.Project.CDEsCache.boxFolderInfo { folder_id = folder_id },
					row => { row.body = response; row.updated_at = DateTime.UtcNow; });
			}
			else if (CDE.CDEBase.useCache(resInfo))
				folder = parse<Folder>(cachedBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFolderInfo>().Where(r => r.folder_id == folder_id).FirstOrDefault()?.body));
			return (project, resInfo, folder);
		}

		public static void RequestFolderInfo(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, Folder> answer, bool answerToMainThread = true)
		{
			if (answer == null) return;
			RequestFolderInfoAsync(project, folder_id).ContinueWith(t =>
			{
				var (p, r, f) = t.IsFaulted ? (project, new ResultInfo(Result.False, t.Exception?.InnerException?.Message), null) : t.Result;
				deliver(answerToMainThread, () => answer(p, r, f));
			});
		}

		public static async Task<(ralveto.Project project, ResultInfo resInfo, File file)> RequestFileInfoAsync(ralveto.Project project, string file_id)
		{
			var (resInfo, response) = await BoxInstance.Instance.GetAsync(project, $"{URL}files/{file_id}?fields={ItemFields}").ConfigureAwait(false);
			File file = null;
			if (resInfo.IsOk)
			{
				file = parse<File>(response);
				if (file == null) return (project, new ResultInfo(Result.BadResponse, "Box.RequestFileInfo: parse response"), null);
				cacheBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFileInfo>().Where(r => r.file_id == file_id).FirstOrDefault(),
					() => new ralveto.Project.CDEsCache.boxFileInfo { file_id = file_id },
					row => { row.body = response; row.updated_at = DateTime.UtcNow; });
			}
			else if (CDE.CDEBase.useCache(resInfo))
				file = parse<File>(cachedBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFileInfo>().Where(r => r.file_id == file_id).FirstOrDefault()?.body));
			return (project, resInfo, file);
		}

		public static void RequestFileInfo(ralveto.Project project, string file_id, Action<ralveto.Project, ResultInfo, File> answer, bool answerToMainThread = true)
		{
			if (answer == null) return;
			RequestFileInfoAsync(project, file_id).ContinueWith(t =>
			{
				var (p, r, f) = t.IsFaulted ? (project, new ResultInfo(Result.False, t.Exception?.InnerException?.Message), null) : t.Result;
				deliver(answerToMainThread, () => answer(p, r, f));
			});
		}

		public static void RequestFileVersions(ralveto.Project project, string file_id, Action<ralveto.Project, ResultInfo, VersionCollection> answer, bool answerToMainThread = true)
		{
			if (answer == null) return;
			BoxInstance.Instance.GetAsync(project, $"{URL}files/{file_id}/versions?fields=type,id,sha1,name,size,created_at,modified_at,modified_by").ContinueWith(t =>
			{
				var (resInfo, response) = t.IsFaulted ? (new ResultInfo(Result.False, t.Exception?.InnerException?.Message), null) : t.Result;
				VersionCollection versions = null;
				if (resInfo.IsOk)
				{
					versions = parse<VersionCollection>(response);
					if (versions == null) resInfo = new ResultInfo(Result.BadResponse, "Box.RequestFileVersions: parse response");
					else cacheBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFileVersions>().Where(r => r.file_id == file_id).FirstOrDefault(),
						() => new ralveto.Project.CDEsCache.boxFileVersions { file_id = file_id },
						row => { row.body = response; row.updated_at = DateTime.UtcNow; });
				}
				else if (CDE.CDEBase.useCache(resInfo))
					versions = parse<VersionCollection>(cachedBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFileVersions>().Where(r => r.file_id == file_id).FirstOrDefault()?.body));
				deliver(answerToMainThread, () => answer(project, resInfo, versions));
			});
		}

		/// <summary>Files whose text holds the words, among the PDFs the Box user sees.</summary>
		public static async Task<(ralveto.Project project, ResultInfo resInfo, ItemCollection items)> RequestSearchPdfContentAsync(ralveto.Project project, string text)
		{
			var (resInfo, response) = await BoxInstance.Instance.GetAsync(project,
				$"{URL}search?query={Uri.EscapeDataString(text ?? "")}&type=file&file_extensions=pdf&content_types=file_content").ConfigureAwait(false);
			if (!resInfo.IsOk) return (project, resInfo, null);
			var items = parse<ItemCollection>(response);
			return items == null ? (project, new ResultInfo(Result.BadResponse, "Box.RequestSearchPdfContent: parse response"), null) : (project, resInfo, items);
		}

		// like Procore's cache files: <cache>/box/<file id>_<version id>
		public static string GetCachedFilePath(ralveto.Project.CDEsCache cache, string file_id, string version_id)
		{
			return System.IO.Path.Combine(cache.Folder, ExternalServiceName, $"{file_id}_{version_id}");
		}

		/// <summary>
		/// The version's content into the cache (an already cached version is not fetched again); opening or
		/// syncing stamps the file's row as Procore does for the newest version.
		/// </summary>
		public static async Task<(ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt)> DownloadVersionAsync(ralveto.Project project, string file_id, FileVersionShort version, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, ralveto.ProgressAsyncInterface progress = null, int timeout = 0)
		{
			if (!CDE.CDEBase.IsProjectOk(project, out var projectResult)) return (projectResult, null, null);
			if (string.IsNullOrEmpty(file_id) || string.IsNullOrEmpty(version?.id)) return (new ResultInfo(Result.BadData, "Box: no file or version id"), null, null);
			var path = GetCachedFilePath(project.cdesCache, file_id, version.id);
			if (!System.IO.File.Exists(path))
			{
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				var tmp = path + ".download";
				var (resInfo, _) = await BoxInstance.Instance.DownloadAsync(project, $"{URL}files/{file_id}/content?version={version.id}", tmp, progress, timeout).ConfigureAwait(false);
				if (!resInfo.IsOk)
				{
					try { System.IO.File.Delete(tmp); } catch (IOException) { }
					return (resInfo, null, null);
				}
				if (System.IO.File.Exists(path)) System.IO.File.Delete(tmp);
				else System.IO.File.Move(tmp, path);
			}
			var fileExt = new ralveto.Project.CDEsCache.FileExt();
			cacheBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFileInfo>().Where(r => r.file_id == file_id).FirstOrDefault(),
				() => new ralveto.Project.CDEsCache.boxFileInfo { file_id = file_id },
				row =>
				{
					if (src == ralveto.Project.CDELink.FileDownloadSrc.SYNC) row.synced_at = DateTime.UtcNow;
					else row.opened_at = DateTime.UtcNow;
					fileExt.mao = row.mao; fileExt.updated_at = row.updated_at; fileExt.synced_at = row.synced_at; fileExt.opened_at = row.opened_at;
				});
			if (path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) fileExt.cached_file_flags |= ralveto.Project.CDEsCache.FileExt.GetCachedFile.Dwg;
			return (ResultInfo.Ok, path, fileExt);
		}

		public static void RequestFileDownloadInt(ralveto.Project project, string file_id, FileVersionShort version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ralveto.ProgressAsyncInterface progress = null)
		{
			DownloadVersionAsync(project, file_id, version, src, progress, timeout).ContinueWith(t =>
			{
				var (r, path, ext) = t.IsFaulted ? (new ResultInfo(Result.False, t.Exception?.InnerException?.Message), null, null) : t.Result;
				if (answer != null) deliver(answerToMainThread, () => answer(project, r, path, ext));
			});
		}

		/// <summary>A file's version (its current one when version_id is null): file info, then the content.</summary>
		public static void RequestFileDownload(ralveto.Project project, string file_id, string version_id, Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
		{
			Task.Run(async () =>
			{
				var (_, resInfo, file) = await RequestFileInfoAsync(project, file_id).ConfigureAwait(false);
				if (file == null) return (resInfo.IsOk ? new ResultInfo(Result.BadData, "Box: no file") : resInfo, (string)null, file, (FileVersion)null, (ralveto.Project.CDEsCache.FileExt)null);
				var version = version_id == null || version_id == file.file_version?.id ? file.file_version : new FileVersion { id = version_id };
				if (version_id == null && max_size >= 0 && file.size > max_size)
					return (new ResultInfo(Result.BadData, "Box: file too big"), null, file, version, null);
				var (r, path, ext) = await DownloadVersionAsync(project, file_id, version, src, progress, timeout).ConfigureAwait(false);
				return (r, path, file, version, ext);
			}).ContinueWith(t =>
			{
				var (r, path, file, version, ext) = t.IsFaulted ? (new ResultInfo(Result.False, t.Exception?.InnerException?.Message), null, null, null, null) : t.Result;
				if (answer != null) deliver(answerToMainThread, () => answer(project, r, path, file, version, ext));
			});
		}

		// ClouderProject.OpenAndContent downloads a Box link like a Procore or Forge one: the link's version, or the current one.
		public static void RequestLinkDownload(ralveto.Project project, Marker.CDELink link, Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
			=> RequestFileDownload(project, link?.FileId, string.IsNullOrEmpty(link?.VersionId) ? null : link.VersionId, answer, src, answerToMainThread, timeout, progress, numAttemps, priority, max_size);

		/// <summary>The thumbnail Box renders for a file, kept beside the cached versions as &lt;file id&gt;_thumb.png.</summary>
		public static void RequestThumbnailDownload(ralveto.Project project, ItemShort item, Action<ralveto.Project, ResultInfo, string> answer, bool answerToMainThread = true)
		{
			Task.Run(async () =>
			{
				if (!CDE.CDEBase.IsProjectOk(project, out var projectResult)) return (projectResult, (string)null);
				var path = System.IO.Path.Combine(project.cdesCache.Folder, ExternalServiceName, item.id + "_thumb.png");
				if (System.IO.File.Exists(path)) return (ResultInfo.Ok, path);
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				var (r, _) = await BoxInstance.Instance.DownloadAsync(project, $"{URL}files/{item.id}/thumbnail.png?min_height=256&min_width=256", path, null, 0).ConfigureAwait(false);
				return (r, r.IsOk ? path : null);
			}).ContinueWith(t =>
			{
				var (r, path) = t.IsFaulted ? (new ResultInfo(Result.False, t.Exception?.InnerException?.Message), null) : t.Result;
				if (answer != null) deliver(answerToMainThread, () => answer(project, r, path));
			});
		}
		#endregion

		#region available offline
		public static void SetMAO(ralveto.Project project, List<string> folders, List<string> files, bool value)
			=> CDE.CDEBase.SetMAO<ralveto.Project.CDEsCache.boxFolderInfo, ralveto.Project.CDEsCache.boxFileInfo, string>(project, folders, files, value);
		public static bool IsFolderMAO(ralveto.Project project, string folder_id)
			=> CDE.CDEBase.IsFolderMAO<ralveto.Project.CDEsCache.boxFolderInfo>(project, folder_id);
		public static bool IsFileMAO(ralveto.Project project, string file_id)
			=> CDE.CDEBase.IsFileMAO<ralveto.Project.CDEsCache.boxFileInfo>(project, file_id);

		/// <summary>The folder a cached file lies in (its parent as Box gave it), for offline use.</summary>
		public static ItemShort GetCachedFolderByFileId(ralveto.Project project, string file_id)
			=> parse<File>(cachedBody(project, dbc => dbc.Table<ralveto.Project.CDEsCache.boxFileInfo>().Where(r => r.file_id == file_id).FirstOrDefault()?.body))?.parent;

		public static IReadOnlyList<File> GetCachedMaoFilesSuitableForFts(ralveto.Project project)
			=> BoxInstance.Instance.GetCachedMaoFilesSuitableForFts<File, ralveto.Project.CDEsCache.boxFileInfo>(project);

		/// <summary>
		/// Downloads the current version of every file kept offline: the files marked themselves and the files
		/// of the marked folders (with their subfolders). A failed file is offered to the reporter to skip.
		/// </summary>
		public static async Task<ResultInfo> DownloadFilesMAOAsync(Context ctx, IProgressReporter pr, ralveto.Project project)
		{
			if (!CDE.CDEBase.IsProjectOk(project, out var projectResult)) return projectResult;
			var skipper = pr as ISkipContentProgressReporter;
			List<string> maoFolders = null, maoFiles = null;
			project.cdesCache.try_transaction_rollback(dbc =>
			{
				maoFolders = dbc.Table<ralveto.Project.CDEsCache.boxFolderInfo>().Where(r => r.mao).ToList().Select(r => r.folder_id).ToList();
				maoFiles = dbc.Table<ralveto.Project.CDEsCache.boxFileInfo>().Where(r => r.mao).ToList().Select(r => r.file_id).ToList();
				return ResultInfo.Ok;
			});
			var files = new List<string>(maoFiles ?? new List<string>());
			var visited = new HashSet<string>();
			var pending = new Queue<string>(maoFolders ?? new List<string>());
			while (pending.Count > 0)
			{
				var folderId = pending.Dequeue();
				if (!visited.Add(folderId)) continue;
				if (ctx.CancellationToken.IsCancellationRequested) return new ResultInfo(Result.Cancel);
				var (_, resInfo, folder) = await RequestFolderInfoAsync(project, folderId).ConfigureAwait(false);
				if (folder?.item_collection?.entries == null) { if (!resInfo.IsOk && !CDE.CDEBase.useCache(resInfo)) return resInfo; continue; }
				foreach (var entry in folder.item_collection.entries)
				{
					if (entry.IsFolder) pending.Enqueue(entry.id);
					else if (entry.type == "file" && !files.Contains(entry.id)) files.Add(entry.id);
				}
			}
			for (int i = 0; i < files.Count; i++)
			{
				if (ctx.CancellationToken.IsCancellationRequested) return new ResultInfo(Result.Cancel);
				pr?.Report(default(ProgressReporterCmd).SetComplete(i).SetTotal(files.Count));
				while (true)
				{
					var (_, resInfo, file) = await RequestFileInfoAsync(project, files[i]).ConfigureAwait(false);
					if (file != null)
					{
						var (r, _, _) = await DownloadVersionAsync(project, file.id, file.file_version, ralveto.Project.CDELink.FileDownloadSrc.SYNC).ConfigureAwait(false);
						resInfo = r;
					}
					else if (resInfo.IsOk) resInfo = new ResultInfo(Result.BadData, "Box: no file");
					if (resInfo.IsOk) break;
					var decision = skipper == null ? SkipEnum.Skip : await skipper.RequestSkipContentAsync(project, file ?? new ItemShort { id = files[i] }, file?.file_version, resInfo).ConfigureAwait(false);
					if (decision == SkipEnum.Cancel) return new ResultInfo(Result.Cancel);
					if (decision == SkipEnum.Skip) break;
				}
			}
			pr?.Report(default(ProgressReporterCmd).SetComplete(files.Count).SetTotal(files.Count));
			return ResultInfo.Ok;
		}
		#endregion

		// Box's part of ClouderProject's cache cleaning: with document cleaning on, cached Box files
		// last used before the settings' age are deleted; none of them is a last-open file to report.
		public static List<ralveto.Project.GCLastOpenFile> GC(ralveto.Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
		{
			var res = new List<ralveto.Project.GCLastOpenFile>();
			var dir = new DirectoryInfo(System.IO.Path.Combine(project.cdesCache.Folder, ExternalServiceName));
			if (!settings.cde.IsDocsCleaningEnabled() || !dir.Exists)
				return res;
			foreach (var file in dir.GetFiles())
			{
				if (!settings.cde.IsShouldRemoveDocByLastUsingDate(file.LastAccessTime))
					continue;
				try { file.Delete(); }
				catch (IOException e) { Log.Write("Box.GC: " + e.Message); }
			}
			return res;
		}
	}
}
