/*
 * Downloads the folders and files flagged with mao = true in the project's local SQLite cache. The
 * flagged folders are checked against the remote root folders, and the flagged files are checked
 * against the remote file info. Missing or skipped items have their flag cleared through SetMAO.
 * Valid folders go to processMAOFolderAsync, and files under a root folder are collected into
 * mao_files. All collected files then download at once. Their completion, progress and cancel
 * events come back through one BlockingCollection, which this method drains. State is shared
 * through fields that Task sets first: project, progress, requestSkip, root_folder_ids, mao_files
 * and task_res.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Newtonsoft.Json;
using SQLite;
using ralveto;
using ralveto.CDE;

using Id = ralveto.CDE.Asite.Id;
using ShortId = ralveto.CDE.Asite.ShortId;
using LogStopwatch = ralveto.Utils.LogStopwatch;
using asiteFolderInfo = ralveto.Project.CDEsCache.asiteFolderInfo;
using asiteFileInfo = ralveto.Project.CDEsCache.asiteFileInfo;

namespace amazon.lib.CDE
{
   public partial class Asite : CDEBase
   {
      public partial class TaskDownloadFilesMAO
      {
         /// <summary>
         /// Stores project, progress and skip callback in fields before any other work so the
         /// helpers called below can read them. Every exit returns task_res as it stands at that
         /// point.
         /// </summary>
         public async Task<TaskDownloadFilesMAO.Res> Task(
            Project project,
            Action<Project, Asite.Item, Asite.FileVersionShort, ResultInfo, Action<bool?>> _requestSkip = null,
            ralveto.ProgressAsyncInterface _progress = null)
         {
            using (var tsw = LogStopwatch.New("asite.DownloadMAO", min_total_time_ms_to_log: 10))
            {
               this.project = project;
               progress = _progress;
               requestSkip = _requestSkip;
               if (!IsProjectOk(project, out var res)) {
                  doAnswer(res);
                  return task_res;
               }
               // With no external link configured there is nothing to download, so the run ends as
               // a success.
               if (project.Params.ExternalLinks.asite == null) {
                  doAnswer(ResultInfo.Ok);
                  return task_res;
               }
               var (hostName, workspace, resInfo) = CheckProjectHostNameAndWorkspace(project);
               if (!resInfo.IsOk) { doAnswer(resInfo); return task_res; }

               asiteDataListFolderVO project_root_mao_folder = null;
               // Repeats the root-folder request while check answers Retry. Ok keeps the root
               // folder, Skip ends the run as a success, and Exit returns without calling doAnswer
               // here.
               var resCheck = ResCheck.Retry;
               while (resCheck == ResCheck.Retry) {
                  (_, var resRoot, var root) = await Instance.RequestRootFolders2Async(project, hostName, workspace, false);
                  resCheck = await check(null, resRoot);
                  switch (resCheck) {
                     case ResCheck.Ok:
                        project_root_mao_folder = root.folder;
                        break;
                     case ResCheck.Skip:
                        doAnswer(ResultInfo.Ok);
                        return task_res;
                     case ResCheck.Exit:
                        return task_res;
                  }
               }

               (Project, ResultInfo, Folder) pif = (null, ResultInfo.Ok, null);
               resCheck = ResCheck.Retry;
               // root_folder_ids is filled from the remote root; if it stays empty no flagged item
               // can qualify, so the run ends with Ok.
               techFolderSearch(project_root_mao_folder, root_folder_ids);

               if (root_folder_ids.Count == 0) {
                  doAnswer(new ResultInfo(Result.Ok));
                  return task_res;
               }
               if (!checkProgress(0.00f)) return task_res;
               // Checked before project.cdesCache is read, and checked again before the second
               // database read.
               if (project.IsDisposed) {
                  doAnswer(new ResultInfo(Result.ItemNotFound, "Project disposed"));
                  return task_res;
               }
               var cdesCache = project.cdesCache;

               List<asiteFolderInfo> mao_folders = null;
               // The flagged folder rows are read through try_transaction_rollback; a failed
               // result is reported and ends the run.
               var res1 = cdesCache.try_transaction_rollback(
                  dbConnection => {
                     mao_folders = dbConnection.Query<asiteFolderInfo>("SELECT * FROM [asiteFolderInfo] WHERE mao = ?", true);
                     return ResultInfo.Ok;
                  });
               if (!res1.IsOk) {
                  doAnswer(res1);
                  return task_res;
               }
               if (mao_folders != null && mao_folders.Count > 0) {
                  Dictionary<ShortId, Item> folders = new Dictionary<ShortId, Item>();
                  foreach (var fi in mao_folders) {
                     // A flagged folder missing from the remote roots gets a placeholder Folder
                     // named from its cached body, paired with ItemNotFound. That way check sees
                     // the error against a named folder. Body parse errors are only logged.
                     if (!root_folder_ids.TryGetValue(fi.folder_id, out Folder tf)) {
                        tf = new Folder { FolderID = fi.folder_id };
                        if (!string.IsNullOrEmpty(fi.body)) {
                           try {
                              var tfi = new AnswerFolderInfo(fi.body, 0);
                              tf.Name = tfi.folder?.Name;
                           } catch (Exception ex) {
                              Log.Write("Error parsing AnswerFolderInfo: " + ex.Message);
                           }
                        }
                        pif = (project, new ResultInfo(Result.ItemNotFound, "Folder not exists"), null);
                     } else
                        pif = (project, ResultInfo.Ok, tf);
                     // Each folder gets its own retry loop around check, which sees the same
                     // stored result on each pass.
                     resCheck = ResCheck.Retry;
                     while (resCheck == ResCheck.Retry) {
                        resCheck = await check(tf, pif.Item2);
                        switch (resCheck) {
                           case ResCheck.Exit:
                              return task_res;
                           case ResCheck.Skip:
                              // On Skip the flag is cleared only when IsSkipCleanMAO accepts the
                              // result; otherwise the folder stays flagged for a later run.
                              if (IsSkipCleanMAO(pif.Item2))
                                 Instance.SetMAO(project, hostName, workspace, new List<Id> { new Id(fi.folder_id) }, null, false);
                              break;
                           case ResCheck.Ok:
                              var fff = pif.Item3;
                              // An inactive remote folder no longer exists for download purposes,
                              // so its flag is removed.
                              if (!fff.IsActive) // !exists
                                 Instance.SetMAO(project, hostName, workspace, new List<Id> { new Id(fi.folder_id) }, null, false);
                              else {
                                 // The dictionary keyed by folder id drops duplicate rows. A
                                 // folder that fails checkFolder is unflagged through the SetMAO
                                 // overload without host name and workspace.
                                 if (!folders.ContainsKey(fff.id)) {
                                    if (checkFolder(pif.Item3))
                                       folders.Add(fff.id, fff);
                                    else
                                       Instance.SetMAO(project, new List<Id> { new Id(fi.folder_id) }, null, false);
                                 }
                              }
                              break;
                        }
                     }
                  }
                  if (folders.Count > 0) {
                     foreach (var f in folders) {
                        // Folders are processed one at a time in dictionary order; a false result
                        // stops the whole task.
                        if (!await processMAOFolderAsync(f.Value, hostName, workspace)) return task_res;
                     }
                  }
                  folders = null;
               }

               if (!checkProgress(0.05f)) return task_res;
               if (project.IsDisposed) {
                  doAnswer(new ResultInfo(Result.ItemNotFound, "Project disposed"));
                  return task_res;
               }
               List<asiteFileInfo> mao_files_db = null;
               res1 = cdesCache.try_transaction_rollback(
                  dbConnection => {
                     mao_files_db = dbConnection.Query<asiteFileInfo>("SELECT * FROM [asiteFileInfo] WHERE mao = ?", true);
                     return ResultInfo.Ok;
                  });
               if (!res1.IsOk) {
                  doAnswer(res1);
                  return task_res;
               }
               if (mao_files_db != null) {
                  foreach (var fii in mao_files_db) {
                     // fullFileId wins over file_id whenever it is non-empty.
                     var fileId = String.IsNullOrEmpty(fii.fullFileId) ? fii.file_id : fii.fullFileId;
                     var fi = new File(fileId);
                     // Files already present in mao_files are not requested again.
                     if (mao_files.ContainsKey(fi.id)) continue;
                     // Parsing the cached body only gives the file a name before the remote
                     // request; parse failures are ignored and leave the name unset.
                     if (!string.IsNullOrEmpty(fii.body))
                        try {
                           var tfi = new AnswerFileInfo(fii.body, fi);
                           fi.Name = tfi.file.Name;
                        } catch {
                        }

                     (Project, ResultInfo, AnswerFileInfo) pif2 = (null, ResultInfo.Ok, null);
                     resCheck = ResCheck.Retry;
                     while (resCheck == ResCheck.Retry) {
                        // The remote file info is requested again on every Retry, unlike the
                        // folder loop, which reuses one result.
                        pif2 = await Instance.RequestFileInfoAsync(project, hostName, workspace, fi.id);
                        resCheck = await check(fi, pif2.Item2);
                        switch (resCheck) {
                           case ResCheck.Exit:
                              return task_res;
                           case ResCheck.Skip:
                              if (IsSkipCleanMAO(pif2.Item2))
                                 Instance.SetMAO(project, hostName, workspace, null, new List<Id> { fi.id }, false);
                              break;
                        }
                     }
                     // A skipped file is left out; Exit has already returned, so anything reaching
                     // the next line passed check.
                     if (resCheck == ResCheck.Skip)
                        continue;
                     string folderId = pif2.Item3.file.ParentFolderID;
                     // Only files whose parent is one of the root folders are downloaded; other
                     // files keep their flag untouched.
                     if (root_folder_ids.ContainsKey(folderId))
                        mao_files.Add(fi.id, pif2.Item3.file);
                  }
               }

               if (!checkProgress(0.05f)) return task_res;

               // The download phase starts as Ok and keeps the first failure that arrives in the
               // loop below.
               task_res = new Res { resInfo = ResultInfo.Ok };
               if (mao_files.Count > 0) {
                  var ffc = mao_files.Count;

                  var progressItems = ffc;
                  var progressSize = 0.9f;
                  // The downloads share 0.9 of the progress range evenly; with 4 files each
                  // contributes up to 0.225.
                  var progressTotalOne = progressSize / progressItems;

                  var files = new List<ListItem>(ffc);
                  // Download callbacks, per-file progress and user cancel only post QueueItems, so
                  // files and task_res are changed only by the consuming loop in this method.
                  using var queue = new BlockingCollection<QueueItem>();

                  // The cancel item uses index -1 and is handled without indexing files.
                  progress?.AddCancelRequestListener(() => { queue.Add(new QueueItem(-1, QueueItem.Op.UserCancel, ResultInfo.Ok)); });

                  var n = 0;
                  foreach (var fi in mao_files) {
                     // Copying n gives each progress lambda its own index instead of the final
                     // loop value.
                     var fileIndx = n;
                     files.Add(new ListItem {
                        file = fi.Value,
                        progress = new ProgressAsync((p) => { queue.Add(new QueueItem(fileIndx, QueueItem.Op.Progress, ResultInfo.Ok)); }, false),
                     });
                     n++;
                  }

                  // Every download is started before the loop; each reports its end as an End item
                  // carrying its own index.
                  for (int i = 0; i < files.Count; i++) {
                     var indx = i;
                     var i0 = files[indx];
                     var f0 = i0.file as File;
                     Instance.RequestFileDownloadInt(project, hostName, workspace, f0, FileVersionShort.CreateFromFile(f0),
                        (tres, tresInfo, filePath, fe) => {
                           queue.Add(new QueueItem(indx, QueueItem.Op.End, tresInfo));
                        }, ralveto.Project.CDELink.FileDownloadSrc.DownloadPB, false, 0, i0.progress, -1, 1);
                  }
                  var next = true;
                  while (next) {
                     // Take blocks until any source posts an item.
                     var item = queue.Take();
                     switch (item.op) {
                        case QueueItem.Op.End: {
                              files[item.indx].ended = true;
                              if (!item.resInfo.IsOk) { // if error - try skip
                                 // A failed download that was not cancelled is offered to
                                 // requestSkip. true counts it as done with full progress and may
                                 // clear its flag, null restarts it, and false keeps the error.
                                 if (item.resInfo.res != Result.Cancel && requestSkip != null) {
                                    var fi = files[item.indx].file as File;
                                    var ffhp = FileVersionShort.CreateFromFile(fi);
                                    var skip = await requestSkipAsync(files[item.indx].file, ffhp, item.resInfo);
                                    if (skip == true) {
                                       if (IsSkipCleanMAO(item.resInfo)) {
                                          Instance.SetMAO(project, hostName, workspace, null, new List<Id> { fi.id }, false);
                                       }
                                       item.resInfo = ResultInfo.Ok;
                                       files[item.indx].progress.set(1);
                                    } else if (skip == null) {
                                       // Clearing ended keeps the loop waiting until the restarted
                                       // download posts its End.
                                       files[item.indx].ended = false;
                                       files[item.indx].progress.set(0);
                                       files[item.indx].progress.TaskEnded = false;
                                       var ffhp2 = FileVersionShort.CreateFromFile(files[item.indx].file as File);
                                       var indx = item.indx;
                                       Instance.RequestFileDownloadInt(project, hostName, workspace, files[item.indx].file as File, ffhp2, (_, resInfo1, filePath1, fe1) => { queue.Add(new QueueItem(indx, QueueItem.Op.End, resInfo1)); }, ralveto.Project.CDELink.FileDownloadSrc.DownloadPB, false, 0, files[item.indx].progress, -1, 1);
                                    }
                                 }
                              } else {
                                 files[item.indx].progress.set(1);
                              }
                              // The first finished failure becomes the task result and cancels
                              // every download. Later results cannot overwrite it because this
                              // only runs while the result is still Ok.
                              if (files[item.indx].ended && task_res.resInfo.IsOk) {
                                 task_res.resInfo = item.resInfo;
                                 if (!task_res.resInfo.IsOk) { // area canceled
                                    foreach (var item2 in files)
                                       item2.progress.CancelRequest();
                                 }
                              }
                           }
                           break;

                        case QueueItem.Op.Progress: {
                              // Sums per-file progress and byte counts. For example, 4 files with
                              // two done and two at 0.5 give 3 × 0.225 + 0.1 = 0.775. operationN
                              // keeps the last file's operation.
                              if (task_res.resInfo.IsOk && progress != null) {
                                 var progressNow = 0f;
                                 var sizeTotal = 0L;
                                 var sizeCurrent = 0L;
                                 var operationN = 0;
                                 foreach (var item2 in files) {
                                    progressNow += item2.progress.Get();
                                    long sizeTotal2 = 0, sizeCurrent2 = 0;
                                    operationN = item2.progress.GetOperation(out sizeTotal2, out sizeCurrent2);
                                    sizeTotal += sizeTotal2;
                                    sizeCurrent += sizeCurrent2;
                                 }
                                 progressNow *= progressTotalOne;
                                 progressNow += 0.1f;
                                 // Updates smaller than 0.01 are dropped to limit progress
                                 // traffic.
                                 if (Math.Abs(progress.Get() - progressNow) > 0.01f) {
                                    progress.setOperation(operationN, sizeTotal, sizeCurrent);
                                    progress.set(progressNow);
                                 }
                              }
                           }
                           break;

                        case QueueItem.Op.UserCancel: {
                              // Only the first cancel, and only while no failure is recorded, sets
                              // Cancel and cancels all downloads.
                              if (task_res.resInfo.IsOk) {
                                 task_res.resInfo = new ResultInfo(Result.Cancel);
                                 foreach (var item2 in files)
                                    item2.progress.CancelRequest();
                              }
                           }
                           break;
                     }
                     int ended = 0;
                     foreach (var item2 in files) {
                        if (item2.ended) ended++;
                     }
                     // The loop ends only when every file has ended, so a restarted download keeps
                     // it running.
                     if (ended == files.Count)
                        next = false;
                  }
                  files = null;
               }
               // Reports the download phase result, which is Ok when mao_files was empty.
               doAnswer(task_res.resInfo);
            }
            return task_res;
         }

         /// <summary>
         /// Carries the task outcome; resInfo is the same result that doAnswer receives.
         /// </summary>
         public struct Res
         {
            public Project project;
            public ResultInfo resInfo;
         }

         /// <summary>
         /// Verdict returned by check. Retry repeats the request, Skip moves past the item, Exit
         /// ends the task, and Ok accepts the result.
         /// </summary>
         enum ResCheck
         {
            Ok,
            Exit,
            Skip,
            Retry,
         }
      }
   }
}
