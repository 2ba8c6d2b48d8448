/*
 * Turns paged JSON replies from a folder-and-item document service into typed lists, and wraps
 * callback-style Forge requests as awaitable tasks. Each Task* class creates a
 * TaskCompletionSource, hands a request method a callback that fills a Res struct, and returns the
 * task, which completes when that callback runs. TaskDownloadFilesMAO walks a folder tree
 * depth-first through those tasks. It records visited folders and accepted files in shared sets
 * and stores the first failure or cancel as its final result. On an error it can ask a
 * caller-supplied callback whether to skip, retry or stop.
 */
using Microsoft.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ralveto;

namespace amazon.lib
{
  public partial class Forge
  {

    public partial class AnswerFolderContents
    {
      /// <summary>
      /// Merges a later page into this one, both in the raw JSON and in the parsed folder and item
      /// lists, so ToJson-style output and the lists stay in step.
      /// </summary>
      public void Append(AnswerFolderContents page)
      {
        // Last is re-read on every pass, so each appended entry becomes the new tail. Page entries
        // [x, y] after [a, b] give [a, b, x, y].
        foreach (var item in page.json["data"])
        {
          var last = json["data"].Last;
          last.AddAfterSelf(item);
        }

        if (page.json["included"] != null)
        {
          if (json["included"] == null)
          {
            // With no "included" array of its own, this answer takes the page's whole array
            // instead of appending entry by entry.
            json["included"] = page.json["included"];
          }
          else
          {
            foreach (var item in page.json["included"])
            {
              var last = json["included"].Last;
              last.AddAfterSelf(item);
            }
          }
        }

        foreach (var item in page.folders)
        {
          folders.Add(item);
        }
        foreach (var item in page.items)
        {
          items.Add(item);
        }
      }


      /// <summary>
      /// Parses in two passes: first folders and items from both "data" and "included", then
      /// versions matched to those items. Versions may sit in either array, so every item must be
      /// known before any version is attached.
      /// </summary>
      public AnswerFolderContents(string response, bool ignore_hidden = false)
      {
        json = JToken.Parse(response);
        folders = new List<FolderInfo>();
        // Items wait in a private list until the versions are attached, because only versioned
        // items reach the public list.
        var fileItems = new List<ItemInfo>();

        if (json["data"] != null)
        {
          foreach (var item in json["data"])
          {
            var type = JsonHelper.tryGetString(item, new string[] { "type" });
            if (type == "folders")
            {
              folders.Add(new FolderInfo(item));
            }
            else if (type == "items")
            {
              fileItems.Add(new ItemInfo(item));
            }
          }
        }

        if (json["included"] != null)
        {
          foreach (var item in json["included"])
          {
            var type = JsonHelper.tryGetString(item, new string[] { "type" });
            if (type == "folders")
            {
              folders.Add(new FolderInfo(item));
            }
            else if (type == "items")
            {
              fileItems.Add(new ItemInfo(item));
            }
          }
        }

        //parse versions
        if (json["data"] != null)
        {
          // A version finds its item through relationships.item.data.id. If no parsed item has
          // that id, the version is dropped, and with duplicate item ids only the first match gets
          // it.
          foreach (var item in json["data"])
          {
            var type = JsonHelper.tryGetString(item, new string[] { "type" });
            if (type == "versions")
            {
              var item_id = JsonHelper.tryGetString(item, new string[] { "relationships", "item", "data", "id" });
              var file_item = fileItems.Find(it => it.id == item_id);
              if (file_item != null)
                file_item.version = new VersionInfo(item);
            }
          }
        }

        if (json["included"] != null)
        {
          foreach (var item in json["included"])
          {
            var type = JsonHelper.tryGetString(item, new string[] { "type" });
            if (type == "versions")
            {
              var item_id = JsonHelper.tryGetString(item, new string[] { "relationships", "item", "data", "id" });
              var file_item = fileItems.Find(it => it.id == item_id);
              if (file_item != null)
                file_item.version = new VersionInfo(item);
            }
          }
        }

        // Items with no matching version are dropped. With ignore_hidden, hidden items are dropped
        // too; folders are never filtered.
        items = new List<ItemInfo>();
        foreach (var item in fileItems)
        {
          if (item.version == null)
            continue;
          if (ignore_hidden && item.hidden)
            continue;
          items.Add(item);
        }
      }
    }

    /// <summary>
    /// Parses a single-item reply: the item comes from "data", and its version comes from an
    /// "included" entry of type "versions" that points back to the same item id.
    /// </summary>
    public class AnswerItemInfo
    {
      public JToken json { get; private set; }
      public ItemInfo item { get; private set; }

      public string ToJson()
      {
        return json.ToString();
      }

      public AnswerItemInfo(string response)
      {
        json = JToken.Parse(response);
        item = new ItemInfo(json["data"]);
        if (json["included"] != null)
        {
          foreach (var item in json["included"])
          {
            var type = JsonHelper.tryGetString(item, new string[] { "type" });
            if (type == "versions")
            {
              var item_id = JsonHelper.tryGetString(item, new string[] { "relationships", "item", "data", "id" });
              // If several included versions point at this item, the last one read wins.
              if (item_id == this.item.id)
                this.item.version = new VersionInfo(item);
            }
          }
        }
      }
    }

    /// <summary>
    /// Holds every "data" entry of a version-list reply as a VersionInfo, with no type check, so
    /// non-version entries would also be parsed as versions.
    /// </summary>
    public class AnswerItemVersions
    {
      public JToken json { get; private set; }
      public List<VersionInfo> versions { get; private set; }

      public string ToJson()
      {
        return json.ToString();
      }

      /// <summary>
      /// Works like the folder-contents merge, but there is no "included" array to join.
      /// </summary>
      public void Append(AnswerItemVersions page)
      {
        foreach (var item in page.json["data"])
        {
          var last = json["data"].Last;
          last.AddAfterSelf(item);
        }
        foreach (var item in page.versions)
        {
          versions.Add(item);
        }
      }

      public AnswerItemVersions(string response)
      {
        json = JToken.Parse(response);
        versions = new List<VersionInfo>();

        if (json["data"] != null)
        {
          foreach (var item in json["data"])
          {
            versions.Add(new VersionInfo(item));
          }
        }
      }
    }

    /// <summary>
    /// Lets RequestTopFolders be awaited. The task completes only when the callback runs.
    /// TaskCompletionSource.SetResult throws if the callback runs a second time.
    /// </summary>
    public class TaskTopFolders
    {
      public struct Res
      {
        public ralveto.Project project;
        public ResultInfo resInfo;
        public AnswerTopFolders topFolders;
      }

      public Task<Res> DoAsync(ralveto.Project project, string hub_id, string project_id, 
        bool from_cache = false)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, AnswerTopFolders>((ralveto.Project prj, ResultInfo resInfo, AnswerTopFolders topFolders) => 
        {
          tcs.SetResult(new Res() {
            project    = prj,
            resInfo    = resInfo,
            topFolders = topFolders
        } ); });

        // The task is returned right after the request starts; the caller awaits it for the
        // callback's result.
        RequestTopFolders(project, hub_id, project_id, do_answer, from_cache: from_cache);
        return tcs.Task;
      }
    }

    /// <summary>
    /// The same awaitable wrapper as TaskTopFolders, for a single folder's metadata.
    /// </summary>
    public class TaskFolderInfo
    {
      public struct Res
      {
        public ralveto.Project project;
        public ResultInfo resInfo;
        public AnswerFolderInfo folder;
      }

      public Task<Res> DoAsync(ralveto.Project project, string project_id, string folder_id,
        bool from_cache = false)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, AnswerFolderInfo>((ralveto.Project prj, ResultInfo resInfo, AnswerFolderInfo folder) =>
        {
          tcs.SetResult(new Res()
          {
            project = prj,
            resInfo = resInfo,
            folder = folder
          });
        });

        RequestFolderInfo(project, project_id, folder_id, do_answer, from_cache: from_cache);
        return tcs.Task;
      }
    }
    /// <summary>
    /// The same awaitable wrapper, for one page-merged folder listing.
    /// </summary>
    public class TaskFolderContents
    {
      public struct Res
      {
        public ralveto.Project project;
        public ResultInfo resInfo;
        public AnswerFolderContents collection;
      }

      public Task<Res> DoAsync(ralveto.Project project, string project_id, string folder_id,
        bool from_cache = false)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, AnswerFolderContents>((ralveto.Project prj, ResultInfo resInfo, AnswerFolderContents folder) =>
        {
          tcs.SetResult(new Res()
          {
            project = prj,
            resInfo = resInfo,
            collection = folder
          });
        });

        RequestFolderContents(project, project_id, folder_id, do_answer, from_cache: from_cache);
        return tcs.Task;
      }
    }

    /// <summary>
    /// Both results come back through a single callback, so the task carries the folder metadata
    /// and its contents together.
    /// </summary>
    public class TaskFolderInfoAndContents
    {
      public struct Res
      {
        public ralveto.Project project;
        public ResultInfo resInfo;
        public AnswerFolderInfo folder;
        public AnswerFolderContents collection;
      }

      public Task<Res> DoAsync(ralveto.Project project, string project_id, string folder_id,
        bool from_cache = false)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents>((
          ralveto.Project prj, ResultInfo resInfo, AnswerFolderInfo folder, AnswerFolderContents collection) =>
        {
          tcs.SetResult(new Res()
          {
            project = prj,
            resInfo = resInfo,
            folder = folder,
            collection = collection
          });
        });

        RequestFolderInfoAndContents(project, project_id, folder_id, do_answer, from_cache: from_cache);
        return tcs.Task;
      }
    }

    /// <summary>
    /// The same awaitable wrapper, for one item together with its version.
    /// </summary>
    public class TaskItemInfo
    {
      public struct Res
      {
        public ralveto.Project project;
        public ResultInfo resInfo;
        public AnswerItemInfo item;
      }

      public Task<Res> DoAsync(ralveto.Project project, string project_id, string item_id,
        bool from_cache = false)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, AnswerItemInfo>((ralveto.Project prj, ResultInfo resInfo, AnswerItemInfo item) =>
        {
          tcs.SetResult(new Res()
          {
            project = prj,
            resInfo = resInfo,
            item= item
          });
        });

        RequestItemInfo(project, project_id, item_id, do_answer, from_cache: from_cache);
        return tcs.Task;
      }
    }

    /// <summary>
    /// The same awaitable wrapper, for an item's version list.
    /// </summary>
    public class TaskItemVersions
    {
      public struct Res
      {
        public ralveto.Project project;
        public ResultInfo resInfo;
        public AnswerItemVersions versions;
      }

      public Task<Res> DoAsync(ralveto.Project project, string project_id, string item_id,
        bool from_cache = false)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, AnswerItemVersions>((ralveto.Project prj, ResultInfo resInfo, AnswerItemVersions versions) =>
        {
          tcs.SetResult(new Res()
          {
            project = prj,
            resInfo = resInfo,
            versions = versions
          });
        });

        RequestItemVersions(project, project_id, item_id, do_answer, from_cache: from_cache);
        return tcs.Task;
      }
    }

    /// <summary>
    /// Unlike the other wrappers, Res also keeps the project_id argument, captured by the closure,
    /// because the download callback does not return it.
    /// </summary>
    public class TaskFileDowload
    {
      public struct Res
      {
        public ralveto.Project project;
        public string project_id;
        public ResultInfo resInfo;
        public string path;
        public ralveto.Project.CDEsCache.FileExt fileExt;
      }

      public Task<Res> DoAsync(ralveto.Project project, string project_id, VersionInfo version,
        ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Any,
        int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
      {
        var tcs = new TaskCompletionSource<Res>();

        var do_answer = new Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt>((
          ralveto.Project prj, ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) =>
        {
          tcs.SetResult(new Res()
          {
            project = prj,
            project_id = project_id,
            resInfo = resInfo,
            path = path,
            fileExt = fileExt
          });
        });

        // The answer only completes the task, so it need not wait for the main thread; the other
        // arguments are passed through unchanged.
        RequestFileDownloadInt(project, project_id, version, do_answer, src, answerToMainThread: false,
          timeout, progress, numAttemps, priority);
        return tcs.Task;
      }
    }

    public partial class TaskDownloadFilesMAO
    {
      /// <summary>
      /// Lock object guarding cancel_request and tcs_current, which the skip-answer callback can
      /// reach from another thread.
      /// </summary>
      object tcs_access = new object();

      private ralveto.Project project;
      /// <summary>
      /// Final outcome of the run. doAnswer overwrites it, so the last recorded failure or cancel
      /// is what remains.
      /// </summary>
      private Res task_res;
      /// <summary>
      /// Caller-supplied prompt that receives the failing folder or file and answers through its
      /// last argument: true to skip, false to stop, null to retry.
      /// </summary>
      private Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> requestSkip;
      private ralveto.ProgressAsyncInterface progress;
      private Dictionary<string,FolderInfo> root_folder_ids = new Dictionary<string, FolderInfo>();
      /// <summary>
      /// Accepted files keyed by item id. The key check stops a file reached through several
      /// folders from being fetched twice.
      /// </summary>
      private Dictionary<string, ItemInfo> mao_files = new Dictionary<string, ItemInfo>();
      /// <summary>
      /// Folder ids whose metadata was fetched with success. A second fetch of the same folder then
      /// asks for the cached copy.
      /// </summary>
      private HashSet<string> processed_folders = new HashSet<string>();
      /// <summary>
      /// Folder ids whose contents were fully walked. This guards the recursion against visiting a
      /// folder again.
      /// </summary>
      private HashSet<string> processed_mao_folder_ids= new HashSet<string>();
      /// <summary>
      /// Once set, requestSkipAsync answers "don't skip" at once and does not call the prompt.
      /// </summary>
      private bool cancel_request;
      /// <summary>
      /// The single skip prompt still waiting for an answer. Answers meant for any other task are
      /// ignored.
      /// </summary>
      private TaskCompletionSource<bool?> tcs_current;

      private class QueueItem
      {
        public enum Op
        {
          Progress,
          UserCancel,
          End
        }

        public Op op;
        public ResultInfo resInfo;
        /// <summary>
        /// -1 means no list position.
        /// </summary>
        public int indx = -1;
        // set by DoAsync (Forge.TaskDownloadFilesMAO.cs): the reporting progress, and a finished download's path and cache row
        public ralveto.ProgressAsyncInterface progress;
        public string url;
        public ralveto.Project.CDEsCache.FileExt file_ext;
      }

      private class ListItem
      {
        public ItemInfo file;
        public ralveto.ProgressAsync progress;
        public bool ended;
      }

      /// <summary>
      /// Records the final result. If the user asked to cancel, a failure is reported as UserCancel
      /// and not as the underlying error. The progress is marked ended and filled to 1.
      /// </summary>
      private void doAnswer (ResultInfo resInfo)
      {
        if ( progress != null)
        {
          if (progress.isCancelRequest() && !resInfo.IsOk)
          {//override error message for progress cancel
            resInfo = new ResultInfo(Result.UserCancel);
          }
          progress.TaskEnded = true;
          progress.set(1);
        }
        task_res = new Res { project = project, resInfo = resInfo };
      }

      /// <summary>
      /// Passes on an OK result. Any other result is recorded as the final answer, so a false
      /// return means the caller should stop.
      /// </summary>
      private bool check(ResultInfo resInfo)
      {
        if (resInfo.IsOk)
          return true;
        doAnswer(resInfo);
        return false;
      }


      /// <summary>
      /// Decides what to do with a folder-metadata reply. A pending cancel request wins over the
      /// reply. A failure may be skipped, retried or made final. On success the folder is
      /// registered, so later fetches of it use the cache.
      /// </summary>
      private async Task<ResCheck> checkAndRegister(
        string folder_id, TaskFolderInfo.Res res )
      {
        if (progress?.isCancelRequest() ?? false)
          res.resInfo.res = Result.UserCancel;

        if (res.resInfo.res == Result.UserCancel)
        {
          check(res.resInfo);
          return ResCheck.Exit;
        }

        if (!res.resInfo.IsOk && requestSkip != null)
        {
          var skip = await requestSkipAsync(folder_id, null, null, null, res.resInfo );
          // A null answer from the prompt means try the same request again.
          if (skip == null)
            return ResCheck.Retry;
          if (skip == true)
          {
            return ResCheck.Skip;
          }
        }

        // This is reached with a failure only when there is no prompt or the prompt answered
        // false; check then makes that failure the final result.
        if ( !check(res.resInfo) )
          return ResCheck.Exit;

        // An OK reply with no folder is treated as a skip, not an error.
        if (res.folder == null)
          return ResCheck.Skip;

        if (!processed_folders.Contains(folder_id))
          processed_folders.Add(folder_id);

        return ResCheck.Ok;
      }

      /// <summary>
      /// The same decision as checkAndRegister, for a folder-contents reply, but it registers
      /// nothing.
      /// </summary>
      private async Task<ResCheck> check(string folder_id, TaskFolderContents.Res res)
      {
        if (progress?.isCancelRequest() ?? false)
          res.resInfo.res = Result.UserCancel;

        if (res.resInfo.res == Result.UserCancel)
        {
          check(res.resInfo);
          return ResCheck.Exit;
        }

        if (!res.resInfo.IsOk && requestSkip != null)
        {
          var skip = await requestSkipAsync(folder_id, null, null, null, res.resInfo);
          if (skip == null)
            return ResCheck.Retry;
          if (skip == true)
          {
            return ResCheck.Skip;
          }
        }

        if (!check(res.resInfo))
          return ResCheck.Exit;

        return ResCheck.Ok;
    }

      /// <summary>
      /// Unlike the folder checks, this one does not look at the progress cancel flag first; it
      /// reacts only to a UserCancel result.
      /// </summary>
      private async Task<ResCheck> check(TaskTopFolders.Res res)
      {
        if (res.resInfo.res == Result.UserCancel)
        {
          check(res.resInfo);
          return ResCheck.Exit;
        }


        if (!res.resInfo.IsOk && requestSkip != null)
        {
          var skip = await requestSkipAsync(null, null, null, null, res.resInfo );
          if (skip == null)
            return ResCheck.Retry;
          if (skip == true)
          {
            return ResCheck.Skip;
          }
        }

        if (!check(res.resInfo))
          return ResCheck.Exit;

        return ResCheck.Ok;
      }

      /// <summary>
      /// The item-info decision: it hands the prompt the file id and no folder id.
      /// </summary>
      private async Task<ResCheck> check(string file_id, TaskItemInfo.Res res)
      {
        if (res.resInfo.res == Result.UserCancel)
        {
          check(res.resInfo);
          return ResCheck.Exit;
        }

        if (!res.resInfo.IsOk && requestSkip != null)
        {
          var skip = await requestSkipAsync(null, file_id, null, null, res.resInfo);
          if (skip == null)
            return ResCheck.Retry;
          if (skip == true)
          {
            return ResCheck.Skip;
          }
        }

        if (!check(res.resInfo))
          return ResCheck.Exit;

        return ResCheck.Ok;
      }

      /// <summary>
      /// Polls for cancellation before work goes on and advances the progress by inc. A false
      /// return means UserCancel was recorded and the caller should stop.
      /// </summary>
      private bool checkProgress(float inc)
      {
        if (progress == null)
          return true;
        if (progress.isCancelRequest())
        {
          doAnswer(new ResultInfo(Result.UserCancel));
          return false;
        }
        if (inc != 0)
          progress.inc(inc);
        return true;
      }

      /// <summary>
      /// Walks one folder depth-first. It fetches the contents, then the metadata, keeps each
      /// listed file whose item-info request succeeds, and then recurses into subfolders. It
      /// returns false only when the whole walk must stop; a skipped folder or file returns or goes
      /// on with true.
      /// </summary>
      private async Task<bool> processMAOFolderAsync(string mao_folder_id, bool top_only)
      {
        if (processed_mao_folder_ids.Contains(mao_folder_id))
          return true;

        TaskFolderContents.Res resFolder = new TaskFolderContents.Res();
        // Each retry loop reissues the request until the check gives anything but Retry. Ok leaves
        // the loop through its condition, since the switch only handles the other cases.
        ResCheck rk = ResCheck.Retry;
        while (rk == ResCheck.Retry)
        {
          resFolder = await new TaskFolderContents().DoAsync(project, null, mao_folder_id, from_cache: false);
          rk = await check(mao_folder_id, resFolder);
          switch (rk)
          {
            case ResCheck.Skip:
              return true;
            case ResCheck.Exit:
              return false;
            case ResCheck.Retry:
              continue;
          }
        }
        String project_id = Forge.projectId(project);
        rk = ResCheck.Retry;
        while (rk == ResCheck.Retry)
        {
          // A Skip from checkAndRegister does not end this folder; only Exit does, and the
          // contents fetched above are still walked.
          var res = await new TaskFolderInfo().DoAsync ( project, project_id, mao_folder_id, from_cache: processed_folders.Contains(mao_folder_id));
          rk = await checkAndRegister(mao_folder_id, res);
          switch (rk)
          {
            case ResCheck.Exit:
              return false;
            default:
              break;
          }
        }

        // With top_only the folder is checked but not marked as walked, so a later full call for
        // it still lists its files and subfolders.
        if (top_only)
          return true;

        // The folder is marked before recursion, so a folder that shows up again deeper in the
        // tree returns at once.
        processed_mao_folder_ids.Add(mao_folder_id);
        if (resFolder.collection.items != null)
        {
          foreach (var file in resFolder.collection.items)
          {

            if (mao_files.ContainsKey(file.id))
              continue;

            TaskItemInfo.Res resItem = new TaskItemInfo.Res();
            rk = ResCheck.Retry;
            while (rk == ResCheck.Retry)
            {
              // Item info is fetched only to confirm the file can be read. The entry stored is the
              // one from the folder listing, not the fetched one.
              resItem = await new TaskItemInfo().DoAsync(project, null, file.id, from_cache: false);
              rk = await check(file.id, resItem);
              switch (rk)
              {
                case ResCheck.Exit:
                  return false;
                case ResCheck.Skip:
                  break;
                case ResCheck.Retry:
                  break;
              }
            }

            // A skipped file stays out of mao_files, so another folder listing it will try it
            // again.
            if (rk != ResCheck.Skip)
              mao_files.Add(file.id, file);
          }
        }

        if (resFolder.collection.folders != null)
        {
          foreach (var subfolder in resFolder.collection.folders)
          {
            // The first subfolder that returns false stops its remaining siblings and every caller
            // up the tree.
            var ret = await processMAOFolderAsync(subfolder.id, false);
            if (!ret)
              return false;
          }
        }

        return true;
      }

      

      /// <summary>
      /// Turns the callback-style skip prompt into a task whose result means true = skip, false =
      /// stop, null = retry.
      /// </summary>
      private Task<bool?> requestSkipAsync(string folder_id, string file_id, ItemInfo file, VersionInfo file_version, ResultInfo resInfo)
      {
        var tcs = new TaskCompletionSource<bool?>();
        lock (tcs_access)
        {
          // After a cancel the prompt is not shown, and false makes the caller record the failure
          // and stop.
          if (cancel_request)
          {
            tcs.SetResult(false);
            return tcs.Task;
          }
          // Registering this task as current means any earlier, still-unanswered prompt's answer
          // will be ignored.
          tcs_current = tcs;
        }

        requestSkip(project, folder_id, file_id, file, file_version, resInfo, (bool? skip) => {
          lock (tcs_access)
          {
            // Only the current prompt may complete the task. Clearing tcs_current first, together
            // with TrySetResult, means a repeated answer changes nothing.
            if (tcs_current == tcs)
            {
              tcs_current = null;
              tcs.TrySetResult(skip);
            }
          }
        });
        return tcs.Task;
      }
      
      /// <summary>
      /// True for the three results FileNotFound, UnknownError and NotIndexed. Every other result
      /// gives false.
      /// </summary>
      private bool IsSkipCleanMAO(ResultInfo resInfo)
      {
        return resInfo.res == Result.FileNotFound || resInfo.res == Result.UnknownError
          || resInfo.res == Result.NotIndexed;
      }
    }
  }
}
