/*
 * Resolves which version of a remote file to fetch and starts its download through
 * RequestFileDownloadInt, either from the item's current version when no version id is given or by
 * matching an id in the item's version list. RequestLinkDownload checks a link's provider and
 * project before taking the same route. Every outcome reaches the caller through a wrapper that
 * either queues the callback on MainThreadActions or calls it directly. The same class keeps
 * per-folder and per-file MAO flags in the project's cdesCache SQLite tables, keyed by the
 * project's forge related id. DownloadFilesMAOAsync turns the callback-based
 * RequestDownloadFilesMAO into a Task by completing a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static amazon.lib.RevisionControl;
using SQLite;
using ralveto;
using vim;
using vim.AppOp;

namespace amazon.lib
{
  public partial class Forge
  {
    #region DownloadFile
    /// <summary>
    /// The answer receives the project, the result, the local path, the item id, the version and
    /// the file extension info; on failure the last four are null. A negative max_size means no
    /// limit. For example, with max_size 1000 and a storageSize of 2048 the caller gets Ok with a
    /// null path and nothing is downloaded.
    /// </summary>
    public static void RequestFileDownload(ralveto.Project project, string project_id, string file_id,
      string version_id, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt>
      answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Auto, bool answerToMainThread = true,
      int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
    {
      // Every exit goes through this wrapper, so the thread choice is applied in one place. With a
      // null answer, results are dropped.
      Action<ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> doAnswer = (resInfo, path, file, file_version, fileExt)=>
      {
        if (answer != null)
        {
          if (answerToMainThread)
            MainThreadActions.Add(()=> answer(project, resInfo, path, file, file_version, fileExt));
          else
            answer(project, resInfo, path, file, file_version, fileExt);
        }
      };

      // With no version id, the version is taken from the item info, which gives the item's
      // current version.
      if (string.IsNullOrEmpty(version_id))
      {
        RequestItemInfo(project, project_id, file_id, (prj, resInfo, file)=>
        {
          if (!resInfo.IsOk)
          {
            // A failed request still continues when it returned data that useCache accepts, so
            // cached info can drive the download. Without returned data, the failure goes straight
            // to the caller.
            if (file == null || !useCache(resInfo))
            {
              doAnswer(resInfo, null, null, null, null);
              return;
            }
          }

          // A hidden item is reported as deleted, and no download is tried.
          if (file.item.hidden)
          {
            doAnswer(new ResultInfo(Result.TargetIsDeleted,
              string.Format("Forge : File '{0}' deleted", file.item.displayName)), null, null, null, null);
            return;
          }

          var file_version = file.item.version;
          if (file_version == null)
          {
            var mess = string.Format("File '{0}': description not contain versions info", file_id);
            doAnswer(new ResultInfo(Result.ReceiveDataNOK, mess), null, null, null, null);
            return;
          }

          // Oversized files are skipped without error. The caller can tell this case apart only by
          // the null path.
          if (max_size >= 0 && file_version.storageSize > max_size)
          {
            // skip load big files
            doAnswer(ResultInfo.Ok, null, null, null, null);
            return;
          }

          // False is passed for answerToMainThread because doAnswer already handles thread
          // marshalling. Passing true here would marshal the result twice.
          RequestFileDownloadInt(project, project_id, file_version, (_prj, _resInfo, path, fileExt)=>
          {
            // The download succeeded, but the item info came from a failed request that was
            // accepted from cache. The earlier failure is reported with the path, so the caller
            // still learns the metadata may be stale.
            if (_resInfo.IsOk && !resInfo.IsOk)
              _resInfo = resInfo;
            doAnswer(_resInfo, path, file.item.id, file_version, fileExt);
          }, src, false, timeout, progress, numAttemps, priority);
        }, false, false);
        return;
      }

      // With an explicit version id, the whole version list is fetched and searched, rather than
      // the item info.
      RequestItemVersions(project, file_id, (prj, resInfo, versions)=>
      {
        if (!resInfo.IsOk)
        {
          if (versions == null || !useCache(resInfo))
          {
            doAnswer(resInfo, null, null, null, null);
            return;
          }
        }

        // Even a result accepted from cache can lack the list, so both levels are checked before
        // searching.
        if (versions == null || versions.versions == null)
        {
          doAnswer(new ResultInfo(Result.ReceiveDataNOK, "No versions"), null, null, null, null);
          return;
        }

        // Find returns the first version whose id matches, or null if none does.
        var file_version = versions.versions.Find(ver => ver.id == version_id);
        if (file_version == null)
        {
          var mess = string.Format("File '{0}': can't find versions {1}", file_id, version_id);
          doAnswer(new ResultInfo(Result.ReceiveDataNOK, mess), null, null, null, null);
          return;
        }

        if (max_size >= 0 && file_version.storageSize > max_size)
        {
          // skip load big files
          doAnswer(ResultInfo.Ok, null, null, null, null);
          return;
        }

        // This works like the branch above, but the item id comes from the version's item_id,
        // because no item object is available here.
        RequestFileDownloadInt(project, project_id, file_version, (_prj, _resInfo, path, fileExt)=>
        {
          if (_resInfo.IsOk && !resInfo.IsOk)
            _resInfo = resInfo;
          doAnswer(_resInfo, path, file_version.item_id, file_version, fileExt);
        }, src, false, timeout, progress, numAttemps, priority);
      }, false, false);
    }

    /// <summary>
    /// The link supplies the project id, file id and version id. An empty VersionId leads to the
    /// current-version path in RequestFileDownload.
    /// </summary>
    public static void RequestLinkDownload(ralveto.Project project, vim.Marker.CDELink link,
      Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer,
      ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Auto, bool answerToMainThread = true,
      int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
    {
      // The _project argument is ignored. The captured project is always reported, so the caller
      // sees the project it passed in.
      Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt>
        callAnswer = (_project, resInfo, path, file, file_version, fileExt) =>
      {
        if (answer != null)
        {
          if (answerToMainThread)
            MainThreadActions.Add(() => answer(project, resInfo, path, file, file_version, fileExt));
          else
            answer(project, resInfo, path, file, file_version, fileExt);
        }
      };

      // string.Equals here is an ordinal, case-sensitive comparison, so a provider differing only
      // in case is rejected.
      if (!string.Equals(link.Provider, ExternalServiceName))
      {
        var mess = string.Format("Link provider '{0}' != '{1}'", link.Provider, ExternalServiceName);
        callAnswer(project, new ResultInfo(Result.InvalidParam, mess), null, null, null, null);
        return;
      }

      var project_id = link.ProjectId;
      var file_id = link.FileId;

      var resInfo = checkProject(project);
      if (!resInfo.IsOk)
      {
        callAnswer(project, resInfo, null, null, null, null);
        return;
      }

      // checkProjectId takes project_id by ref and may replace the link's value before it is used
      // below.
      resInfo = checkProjectId(project, ref project_id);
      if (!resInfo.IsOk)
      {
        callAnswer(project, resInfo, null, null, null, null);
        return;
      }

      // answerToMainThread is false because callAnswer already applies the caller's thread choice.
      RequestFileDownload(project, project_id, file_id, link.VersionId, callAnswer,
        src, false, timeout, progress, numAttemps, priority, max_size);
    }
    #endregion DownloadFile

#region Markup access operation
    /// <summary>
    /// Returns null for a null, disposed or local project, or one without a forge external link.
    /// Callers treat null or empty as "nothing to store or read".
    /// </summary>
    static string projectId(ralveto.Project project)
    {
      if (project != null && !project.IsDisposed && project.IsLocal == false &&
        project.Params.ExternalLinks != null && (project.Params.ExternalLinks.forge != null))
        return project.Params.ExternalLinks.forge.relatedIdString;
      return null;
    }

    /// <summary>
    /// Upserts the flag: each id updates its existing row or inserts a new one. Null lists are
    /// skipped, and a project without a forge id makes the call a silent no-op.
    /// </summary>
    public static void SetMAO(ralveto.Project project, List<string> folders, List<string> files, bool value)
    {
      var project_id = projectId(project);
      if (string.IsNullOrEmpty(project_id))
        return;
      var ctrl = project.cdesCache;
      // All folder and file rows are written inside one callback given to try_transaction_commit,
      // which returns Ok once every id has been processed.
      ctrl.try_transaction_commit(dbc =>
      {
        if (folders != null)
        {
          foreach (var folder_id in folders)
          {
            var r = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => (row.project_id == project_id && row.folder_id == folder_id)).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderInfo>();
            if (r != null)
            {
              r.mao = value;
              dbc.Update(r);
            }
            else
            {
              r = new ralveto.Project.CDEsCache.forgeFolderInfo() { project_id = project_id, folder_id = folder_id, mao = value };
              dbc.Insert(r);
            }
          }
        }

        if (files != null)
        {
          foreach (var item_id in files)
          {
            var r = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault<ralveto.Project.CDEsCache.forgeItemInfo>();
            if (r != null)
            {
              r.mao = value;
              dbc.Update(r);
            }
            else
            {
              r = new ralveto.Project.CDEsCache.forgeItemInfo() { project_id = project_id, item_id = item_id, mao = value };
              dbc.Insert(r);
            }
          }
        }

        return ResultInfo.Ok;
      });
    }

    /// <summary>
    /// Returns false when the project has no forge id or no row exists for the folder. Otherwise it
    /// returns the stored flag, which the callback copies into mao.
    /// </summary>
    public static bool IsFolderMAO(ralveto.Project project, string folder_id)
    {
      var mao = false;
      var project_id = projectId(project);
      if (!string.IsNullOrEmpty(project_id))
      {
        var ctrl = project.cdesCache;
        // The lookup only reads, so it runs through try_transaction_rollback rather than the
        // commit variant used by SetMAO.
        ctrl.try_transaction_rollback(dbc =>
        {
          var r = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => (row.project_id == project_id && row.folder_id == folder_id)).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderInfo>();
          if (r != null)
            mao = r.mao;
          return ResultInfo.Ok;
        });
      }
      return mao;
    }

    /// <summary>
    /// Works the same way as IsFolderMAO, but against the item table, matching item_id to file_id.
    /// </summary>
    public static bool IsFileMAO(ralveto.Project project, string file_id)
    {
      var mao = false;
      var project_id = projectId(project);
      if (!string.IsNullOrEmpty(project_id))
      {
        var ctrl = project.cdesCache;
        ctrl.try_transaction_rollback(dbc =>
        {
          var r = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == file_id)).FirstOrDefault<ralveto.Project.CDEsCache.forgeItemInfo>();
          if (r != null)
            mao = r.mao;
          return ResultInfo.Ok;
        });
      }
      return mao;
    }
    #endregion

    #region DownloadFilesMAO
    /// <summary>
    /// Download forge all markup access operation files
    /// </summary>
    public static Task<ResultInfo> DownloadFilesMAOAsync(Context ctx, IProgressReporter pr, ralveto.Project project)
    {
      // requestSkip stays null unless the reporter implements ISkipContentProgressReporter. In
      // that case the download is never asked whether to skip content.
      Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>>
        requestSkip = null;

      {
        var prs = pr as ISkipContentProgressReporter;
        if (prs != null)
        {
          // The lambda awaits the reporter's choice and only then calls answer with it, converted
          // by ProgressReporter.ToBool. So answer runs after the prompt finishes, not during this
          // call.
          requestSkip = async (prj, folder_id, file_id, file, file_version, resInfo, answer)=>
          {
            var skipEnum = await prs.RequestSkipContentAsync(prj, folder_id, file_id, file, file_version, resInfo).ConfigureAwait(false);
            answer(vim.AppOp.ProgressReporter.ToBool(skipEnum));
          };
        }
      }

      // The bridge is disposed in the completion callback, just before the task result is set, so
      // it lives for the whole download.
      var progress = new RevisionControl.ProgressAsyncBridge(ctx, pr);

      var tcs = new TaskCompletionSource<ResultInfo>();

      // execute async
      RequestDownloadFilesMAO(project, (ralveto.Project prj, ResultInfo resInfo)=>
      {
        progress.Dispose();
        tcs.SetResult(resInfo);
      }, requestSkip, progress);

      // The returned task finishes only when RequestDownloadFilesMAO calls back. That call always
      // comes, even on failure, because of the catch below.
      return tcs.Task;
    }

    public static void RequestDownloadFilesMAO(ralveto.Project project, Action<ralveto.Project, ResultInfo> answer,
      Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> requestSkip = null,
      ProgressAsyncInterface progress = null)
    {
      // With a null answer nothing is started at all, not even the download.
      if (answer == null)
        return;

      // Task.Run moves the whole MAO download off the calling thread. This method returns at once
      // and reports only through answer.
      Task.Run(()=>
      {
        new TaskDownloadFilesMAO()
        .DoAsync(project, requestSkip, progress)
        .ContinueWith(t =>
        {
          // answered is set before answer is called. If answer itself throws, the catch only logs
          // the exception and does not call answer a second time.
          var answered = false;
          try
          {
            // If the task faults, t.Result throws, the error is logged and answer runs with a
            // failed result, so a TaskCompletionSource waiting on it still completes.
            var result = t.Result;
            answered = true;
            answer(result.project, result.resInfo);
          }
          catch (Exception ex)
          {
            Log.Write(ex.ToString());
            if (!answered)
              answer(project, new ResultInfo(Result.ReceiveDataNOK, ex.Message));
          }
        });
      });
    }
    #endregion DownloadFilesMAO
  }
}
