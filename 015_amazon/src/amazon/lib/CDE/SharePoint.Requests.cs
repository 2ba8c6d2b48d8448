// SharePoint's request helpers as CDE/SharePoint*.cs call them: the libraries' answer kept in the
// project's cache by site URL (doAnswer_all writes it, requestCache_AnswerLibraries reads it), a folder's
// listing (requestFileList: the folder with its files and subfolders), a file's download (files_Download)
// and the download request of a file version (createSendAsyncRequestDownloadArgsWithCache); an answer
// that is not an out-of-memory failure (isNotOutOfMemory); a failed download's HTTP status
// (HasStatusCode, CDEsCache.HttpStatusCodeCanceled: the request closed before its answer).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SQLite;
using ralveto;
using vim;
using static ralveto.Project.CDEsCache;

namespace amazon.lib.CDE
{
	public partial class SharePoint
	{
		static bool isNotOutOfMemory(ResultInfo resInfo) => !(resInfo.ex is OutOfMemoryException);

		// the libraries of the project's site, as the last answer left them in the cache
		(AnswerLibraries, ResultInfo) requestCache_AnswerLibraries(Project project)
		{
			var (hostName, site, resInfo) = CheckProjectHostNameAndSite(project);
			if (!resInfo.IsOk)
				return (null, resInfo);
			string url = ComposeUrl(hostName, site);
			AnswerLibraries libraries = null;
			resInfo = project.cdesCache.try_transaction_rollback((SQLiteConnection dbc) =>
			{
				var cached = dbc.Table<sharePointLibraries>().Where(row => row.url == url).FirstOrDefault();
				if (!string.IsNullOrEmpty(cached?.body))
					libraries = new AnswerLibraries(cached.body);
				return ResultInfo.Ok;
			});
			return (libraries, resInfo);
		}

		// a libraries answer read from the site (url) is kept for it; a failure that allows the cache
		// answers with the kept one
		void doAnswer_all(Action<ResultInfo, AnswerLibraries> answer, ResultInfo resInfo, AnswerLibraries result, string url, bool answerToMainThread)
		{
			var project = UserInfo.Project;
			if (url != null && IsProjectOk(project))
			{
				if (resInfo.IsOk && result != null)
				{
					project.cdesCache.try_transaction_commit((SQLiteConnection dbc) =>
					{
						dbc.InsertOrReplace(new sharePointLibraries { url = url, body = result.ToJson(), updated_at = DateTime.UtcNow });
						return ResultInfo.Ok;
					});
				}
				else if (useCache(resInfo))
				{
					project.cdesCache.try_transaction_rollback((SQLiteConnection dbc) =>
					{
						var cached = dbc.Table<sharePointLibraries>().Where(row => row.url == url).FirstOrDefault();
						if (!string.IsNullOrEmpty(cached?.body))
							result = new AnswerLibraries(cached.body);
						return ResultInfo.Ok;
					});
				}
			}
			if (answerToMainThread)
				MainThreadActions.Add(() => answer(resInfo, result));
			else
				answer(resInfo, result);
		}

		// the folder with its files and subfolders
		void requestFileList(Project project, string hostName, string site, string folder_id, Action<Project, ResultInfo, AnswerFolderInfo> answer)
		{
			requestApi(hostName, project, args =>
			{
				args.requestString = GetFolderFullId(ComposeUrl(hostName, site), folder_id) + "?$expand=Files,Folders,ParentFolder,Properties";
				return args;
			}, (resInfo, response) =>
			{
				if (!resInfo.IsOk)
				{
					answer(project, resInfo, null);
					return;
				}
				try
				{
					answer(project, resInfo, new AnswerFolderInfo(response));
				}
				catch (Exception e)
				{
					answer(project, new ResultInfo(Result.SPParseResponse, e.Message, e), null);
				}
			});
		}

		// a version's content: the file's own download address when it has one, else the site's: the
		// file's content for the version the cache holds as current, that version's content otherwise;
		// no address when the project's site is not known
		Web.SendRequestAsyncArgs createSendAsyncRequestDownloadArgsWithCache(Project project, int version_id, string file_id, string downloadUrl)
		{
			var args = Web.DownloadFileTryArgs();
			args.metadata = new NameValueCollection();
			var (hostName, site, resInfo) = CheckProjectHostNameAndSite(project);
			if (!resInfo.IsOk)
				return args;
			if (downloadUrl != null)
			{
				args.requestString = downloadUrl;
				return args;
			}
			int current = 0;
			project.cdesCache.try_transaction_rollback(dbc =>
			{
				var info = SharepointGetFileInfo(dbc, file_id, hostName, site);
				if (!string.IsNullOrEmpty(info?.body))
					current = new AnswerFileInfo(info.body).file?.UIVersion ?? 0;
				return ResultInfo.Ok;
			});
			args.requestString = buildFileDownloadUrl(ComposeUrl(hostName, site), file_id, FileOp.Download, version_id == current ? 0 : version_id);
			return args;
		}

		// downloads url (with the parameters given) into path; a file over max_size (when not negative)
		// is not kept
		void files_Download(object context, string url, NameValueCollection parameters, NameValueCollection metadata, Encoding encoding, string path,
			int timeout, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1,
			Action<ResultInfo, NameValueCollection> answer = null, Action<long, long, int> progressCallback = null)
		{
			var args = Web.DownloadFileTryArgs();
			var query = string.Join("&", parameters.AllKeys.Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(parameters[k])));
			args.requestString = query.Length == 0 ? url : url + (url.Contains("?") ? "&" : "?") + query;
			args.metadata = metadata;
			args.timeout = timeout;
			args.progress = progress;
			args.numAttemps = numAttemps;
			args.priority = priority;
			Web.DownloadFileTry(args, path, (resInfo, response_metadata, sync) =>
			{
				if (resInfo.IsOk && max_size >= 0 && new FileInfo(path).Length > max_size)
				{
					File.Delete(path);
					resInfo = new ResultInfo(Result.Error, "SharePoint: the file is larger than " + max_size + " bytes");
				}
				answer?.Invoke(resInfo, response_metadata);
			});
		}
	}

	static class SharePointResultInfo
	{
		public static bool HasStatusCode(this ResultInfo resInfo, int statusCode) =>
			(resInfo.ex as WebException)?.Response is HttpWebResponse response && (int)response.StatusCode == statusCode;
	}
}

namespace ralveto
{
	public partial class Project
	{
		public partial class CDEsCache
		{
			public const int HttpStatusCodeCanceled = 499;
		}
	}
}
