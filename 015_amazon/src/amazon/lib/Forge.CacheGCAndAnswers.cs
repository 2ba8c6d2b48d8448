/*
 * Garbage-collects the local cache of files downloaded from the Forge service and turns that
 * service's JSON replies into typed objects. GC first deletes cached folder records whose parent
 * chain no longer reaches a top folder of the current project. It then scans the cache directory
 * into a map of deletion candidates. Each later pass removes from that map the files still needed
 * by content links, loaded markers or folders and files flagged in the mao column. Whatever is
 * left is deleted if stale, and the survivors are returned. The nested classes wrap JToken
 * replies: BaseInfo reads the shared fields, FolderInfo, VersionInfo and ItemInfo add their own,
 * and the Answer classes wrap whole responses.
 */
namespace amazon.lib
{
    using Microsoft.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Sentry;
    using SQLite;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Web;
    using System.Text.Json;
    using vim;
    using static ralveto.Project;
    using static JsonHelper;

    public partial class Forge
    {
        /// <summary>
        /// Runs five database passes in a fixed order: prune folder records, build the candidate
        /// map, strike files still in use, then judge the rest. A file is only deleted in the last
        /// pass if no earlier pass claimed it, so a new keep-rule must run before the final
        /// transaction.
        /// </summary>
        public static List<GCLastOpenFile> GC(ralveto.Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<IContent> all_content)
        {
            // Holds the files that survive the final pass; it is only filled there, so every early
            // return yields an empty list.
            List<GCLastOpenFile> res = new List<GCLastOpenFile>();
            try
            {
                CDEsCache cache = project.cdesCache;
                string _project_id = null;
                {
                    // If the project check fails, GC stops before touching the database or the
                    // disk.
                    ResultInfo result_info = checkProject(project);
                    if (!result_info.IsOk)
                        return res;
                }

                {
                    // Fills _project_id by reference; every later query that limits itself to the
                    // current project uses this value.
                    ResultInfo result_info = checkProjectId(project, ref _project_id);
                    if (!result_info.IsOk)
                        return res;
                }

                // First pass, on folder records only: keeps a folder if its parent chain reaches a
                // top folder of the current project, and deletes it otherwise.
                cache.try_transaction_commit((SQLiteConnection dbc) =>
                {
                    AnswerTopFolders top_folders = null;
                    {
                        // read top folders
                        CDEsCache.forgeTopFolders tfi = dbc.Table<CDEsCache.forgeTopFolders>().Where(row => row.project_id == _project_id).FirstOrDefault();
                        if (tfi != null && !string.IsNullOrEmpty(tfi.body))
                        {
                            top_folders = new AnswerTopFolders(tfi.body);
                        }
                    }
                    // Without a stored top-folder list no chain can be anchored, so the pass ends
                    // here instead of treating every folder as orphaned.
                    if (top_folders is null)
                    {
                        return new ResultInfo(Result.SetLimitNotReached, null, null);
                    }

                    // Only the two key columns are selected, so these rows carry no body;
                    // checkFolder loads the full row again by its keys.
                    List<CDEsCache.forgeFolderInfo> fis = dbc.Query<CDEsCache.forgeFolderInfo>("SELECT f.project_id AS project_id, f.folder_id AS folder_id FROM forgeFolderInfo f");
                    if (fis is null || 0 == fis.Count)
                    {
                        return new ResultInfo(Result.SetLimitNotReached, null, null);
                    }

                    // Seeded with the top-folder ids, which act as roots; later it also memoises
                    // every folder already proven to reach a root, so a shared ancestor is walked
                    // once.
                    HashSet<string> alreadyCheckedFolderIds = new HashSet<string>();
                    foreach (FolderInfo fi in top_folders.folders)
                    {
                        if (!alreadyCheckedFolderIds.Contains(fi.id))
                        {
                            alreadyCheckedFolderIds.Add(fi.id);
                        }
                    }
                    bool hasRemovedForgeData = false;
                    // Declared as null first so that the lambda can refer to itself and recurse up
                    // the parent chain.
                    Func<string, string, bool> checkFolder = null;
                    checkFolder = (string project_id, string folder_id) =>
                    {
                        // Folders of other projects are never walked. When docs cleaning is
                        // enabled, their info row and their contents row are each deleted on their
                        // own updated_at date. The result is true either way, so a child is never
                        // deleted because of them.
                        if (project_id != _project_id)
                        {
                            if (settings.cde.IsDocsCleaningEnabled())
                            {
                                // if this is not current project then try to remove that folder
                                CDEsCache.forgeFolderInfo tfi = dbc.Table<CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if(tfi != null && settings.cde.IsShouldRemoveDocByLastUsingDate(tfi.updated_at))
                                {
                                    hasRemovedForgeData = true;
                                    dbc.Delete(tfi); 
                                }

                                CDEsCache.forgeFolderContents tfc = dbc.Table<CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if(tfc != null && settings.cde.IsShouldRemoveDocByLastUsingDate(tfc.updated_at))
                                {
                                    hasRemovedForgeData = true;
                                    dbc.Delete(tfc); 
                                }
                            }
                            return true;
                        }
                        // Either a root or a folder already proven to reach one.
                        if (alreadyCheckedFolderIds.Contains(folder_id))
                        {
                            return true;
                        }
                        CDEsCache.forgeFolderInfo fi = dbc.Table<CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                        // A missing row or an empty body returns false without deleting anything
                        // here, but the child that asked will be deleted. Example: for the chain C
                        // to B to A, where A is a root, C and B are both kept and memoised. If B's
                        // parent has no row, B and its contents are deleted, and then C is deleted
                        // as well.
                        if (fi is not null && !string.IsNullOrEmpty(fi.body))
                        {
                            AnswerFolderInfo afi = new AnswerFolderInfo(fi.body);
                            // A folder with no parent id that is not itself a root fails this test
                            // and is removed.
                            if (afi.folder.parent_folder_id is not null && checkFolder(project_id, afi.folder.parent_folder_id))
                            {
                                alreadyCheckedFolderIds.Add(folder_id);
                                return true;
                            }

                            // we need to remove this folder from DB
                            hasRemovedForgeData = true;
                            // The folder's contents row goes with it, so no contents remain for a
                            // folder without info.
                            dbc.Delete(fi);
                            CDEsCache.forgeFolderContents fc = dbc.Table<CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                            if (fc is not null)
                            {
                                dbc.Delete(fc);
                            }
                            return false;
                        }
                        return false;
                    };
                    foreach (CDEsCache.forgeFolderInfo fi in fis)
                    {
                        checkFolder(fi.project_id, fi.folder_id);
                    }
                    // A non-Ok result is returned when nothing was deleted, so the pass reports
                    // whether it changed the database.
                    if (!hasRemovedForgeData)
                    {
                        return new ResultInfo(Result.SetLimitNotReached, null, null);
                    }
                    return ResultInfo.Ok;
                });


                // Downloaded files live in a subfolder named after the service, inside the cache
                // folder.
                string directory = Path.Combine(cache.Folder, ExternalServiceName);
                if (!Directory.Exists(directory))
                    return res;
                FileInfo[] fileNames = new DirectoryInfo(directory).GetFiles();
                if (fileNames == null)
                    return res;
                Dictionary<string, GCItem> fileMap = new Dictionary<string, GCItem>();
                string project_id = null, file_id = null, version_id = null;
                bool thumbnail = false;
                foreach (FileInfo file in fileNames)
                {
                    string name = file.Name;
                    if (".".Equals(name) || "..".Equals(name))
                        continue;
                    // A name that ForgeFileNameInfo cannot split into project, file, version and
                    // thumbnail flag is deleted at once and never enters the map. Every parsed
                    // name becomes a deletion candidate.
                    if (cache.ForgeFileNameInfo(name, out project_id, out file_id, out version_id, out thumbnail))
                        fileMap.Add(name, new GCItem { file = file, project_id = project_id, file_id = file_id, version_id = version_id, thumbnail = thumbnail });
                    else
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                        }
                    }
                }

                // Second pass: every content link to this service keeps the file for the item's
                // current version, both the full file and the thumbnail.
                if (all_content != null)
                {
                    cache.try_transaction_rollback((SQLiteConnection dbc) =>
                    {
                        foreach (IContent content in all_content)
                        {
                            int length1 = content.Pathes();
                            for (int i1 = 0; i1 < length1; ++i1)
                            {
                                // Each content exposes its paths by index, from 0 to Pathes() - 1;
                                // empty slots and links without a project or file id are skipped.
                                if (content.IsEmpty(i1)) continue;
                                CDELink link = content.GetCDELinkByIndex(i1);
                                if (link is null)
                                    continue;
                                if (link.Provider != ExternalServiceName)
                                    continue;
                                if ((string.IsNullOrEmpty(link.ProjectId))
                                    || (string.IsNullOrEmpty(link.FileId)))
                                    continue;
                                // The file name is rebuilt from the version stored in the item
                                // record. A file downloaded for an older version keeps a different
                                // name, so it stays a candidate and is judged in the final pass.
                                CDEsCache.forgeItemInfo fii = dbc.Table<CDEsCache.forgeItemInfo>().Where(row => row.project_id == link.ProjectId && row.item_id == link.FileId).FirstOrDefault();
                                if (fii is not null && !string.IsNullOrEmpty(fii.body))
                                {
                                    AnswerItemInfo afi = new AnswerItemInfo(fii.body);
                                    string name = cache.ForgeFileName(link.ProjectId, link.FileId, afi.item.version.id, thumbnail: false);
                                    if (fileMap.ContainsKey(name))
                                        fileMap.Remove(name);
                                    name = cache.ForgeFileName(link.ProjectId, link.FileId, afi.item.version.id, thumbnail: true);
                                    if (fileMap.ContainsKey(name))
                                        fileMap.Remove(name);
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                // Third pass: links of the markers loaded through an open marker API keep their
                // files the same way.
                if (marker_api is not null && marker_api.IsOpen())
                {
                    marker_api.GetAllLoaded(out List<Marker> markers);
                    cache.try_transaction_rollback((SQLiteConnection dbc) =>
                    {
                        foreach (Marker marker in markers)
                        {
                            IEnumerable<Marker.CDELink> enumerator = marker.GetCDELinksForDownloadForField();
                            if (enumerator is null)
                                continue;
                            foreach (Marker.CDELink link in enumerator)
                            {
                                if (link is null)
                                    continue;
                                if (link.Provider != ExternalServiceName)
                                    continue;
                                if ((string.IsNullOrEmpty(link.ProjectId))
                                    || (string.IsNullOrEmpty(link.FileId)))
                                    continue;

                                CDEsCache.forgeItemInfo fii = dbc.Table<CDEsCache.forgeItemInfo>().Where(row => row.project_id == link.ProjectId && row.item_id == link.FileId).FirstOrDefault();
                                if (fii is not null && !string.IsNullOrEmpty(fii.body))
                                {
                                    AnswerItemInfo afi = new AnswerItemInfo(fii.body);
                                    string name = cache.ForgeFileName(link.ProjectId, link.FileId, afi.item.version.id, thumbnail: false);
                                    // When UnloadClosedIssuesContent is set and the marker's
                                    // category is done, the main file is deleted right here. It is
                                    // still taken out of the map so the final pass does not handle
                                    // it again; the thumbnail is only kept and not deleted.
                                    if (fileMap.ContainsKey(name))
                                    {
                                        // file needed and marker is closed - remove file
                                        if (settings.UnloadClosedIssuesContent)
                                        {
                                            if (Marker.api.Custom.IsCategoryDone(marker))
                                            {
                                                GCItem file = fileMap[name];
                                                try
                                                {
                                                    file.file.Delete();
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Write(e.ToString());
                                                }
                                            }
                                        }
                                        fileMap.Remove(name);
                                    }
                                    name = cache.ForgeFileName(link.ProjectId, link.FileId, afi.item.version.id, thumbnail: true);
                                    if (fileMap.ContainsKey(name))
                                        fileMap.Remove(name);
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                // Fourth pass: every folder in the current project whose mao column is true is
                // walked downward through its cached contents, and every item found at any depth
                // keeps both of its files.
                cache.try_transaction_rollback((SQLiteConnection dbc) =>
                {
                    // asking markers api again for opened markers because of possible changes in db for deleting closed markers (maybe related)
                    List<CDEsCache.forgeFolderInfo> opened_folders = dbc.Query<CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", true, _project_id);
                    if (opened_folders is not null && opened_folders.Count > 0)
                    {
                        HashSet<string> checked_folder_ids = new HashSet<string>();
                        Action<string> checkFolder = null;
                        // checked_folder_ids stops a folder that is reached twice, or a cycle in
                        // the cached contents, from being walked again.
                        checkFolder = (string folder_id) =>
                        {
                            if (checked_folder_ids.Contains(folder_id))
                            {
                                return;
                            }
                            else
                            {
                                checked_folder_ids.Add(folder_id);
                                CDEsCache.forgeFolderContents fc = dbc.Table<CDEsCache.forgeFolderContents>().Where(row => row.project_id == _project_id && row.folder_id == folder_id).FirstOrDefault();
                                if (fc is not null && !string.IsNullOrEmpty(fc.body))
                                {
                                    AnswerFolderContents afc = new AnswerFolderContents(fc.body, false);
                                    if (afc.items is not null)
                                    {
                                        foreach (ItemInfo ii in afc.items)
                                        {
                                            // Names use the version embedded in the folder
                                            // contents, which can differ from the version in the
                                            // item record used by other passes.
                                            string name = cache.ForgeFileName(_project_id, ii.id, ii.version.id, thumbnail: false);
                                            if (fileMap.ContainsKey(name))
                                                fileMap.Remove(name);
                                            name = cache.ForgeFileName(_project_id, ii.id, ii.version.id, thumbnail: true);
                                            if (fileMap.ContainsKey(name))
                                                fileMap.Remove(name);
                                        }
                                    }
                                    if (afc.folders is not null)
                                    {
                                        foreach (FolderInfo fi in afc.folders)
                                        {
                                            checkFolder(fi.id);
                                        }
                                    }
                                }
                            }
                        };

                        foreach (CDEsCache.forgeFolderInfo ffi in opened_folders)
                        {
                            checkFolder(ffi.folder_id);
                        }
                    }
                    return ResultInfo.Ok;
                });
                // Fifth pass: items whose own mao column is true are kept, but only when they are
                // listed directly in a folder whose mao column is false. Items under mao folders
                // were already kept by the previous pass. This search does not recurse into
                // subfolders.
                cache.try_transaction_rollback((SQLiteConnection dbc) =>
                {
                    // asking markers api again for opened markers because of possible changes in db for deleting closed markers (maybe related), use deepper parsing
                    List<CDEsCache.forgeItemInfo> opened_files = dbc.Query<CDEsCache.forgeItemInfo>("SELECT file_info.item_id AS item_id FROM forgeItemInfo file_info WHERE file_info.mao == ? AND file_info.project_id == ?", true, _project_id);
                    if (opened_files is not null && opened_files.Count > 0)
                    {
                        List<CDEsCache.forgeFolderInfo> opened_folders = dbc.Query<CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", false, _project_id);
                        if (opened_folders is not null && opened_folders.Count > 0)
                        {
                            // Set of the flagged item ids, so that each folder's item list is
                            // checked in constant time per item.
                            HashSet<string> mao_files = new HashSet<string>();
                            foreach (CDEsCache.forgeItemInfo ffi in opened_files)
                            {
                                mao_files.Add(ffi.item_id);
                            }
                            Action<string> checkFolder = (string folder_id) =>
                            {
                                CDEsCache.forgeFolderContents fc = dbc.Table<CDEsCache.forgeFolderContents>().Where(row => row.project_id == _project_id && row.folder_id == folder_id).FirstOrDefault();
                                if (fc is not null && !string.IsNullOrEmpty(fc.body))
                                {
                                    AnswerFolderContents afc = new AnswerFolderContents(fc.body, false);
                                    if (afc.items is not null)
                                    {
                                        foreach (ItemInfo ii in afc.items)
                                        {
                                            if (mao_files.Contains(ii.id))
                                            {
                                                // this file is opened
                                                string name = cache.ForgeFileName(_project_id, ii.id, ii.version.id, thumbnail: false);
                                                if (fileMap.ContainsKey(name))
                                                    fileMap.Remove(name);
                                                name = cache.ForgeFileName(_project_id, ii.id, ii.version.id, thumbnail: true);
                                                if (fileMap.ContainsKey(name))
                                                    fileMap.Remove(name);
                                            }
                                        }
                                    }
                                }
                            };
                            foreach (CDEsCache.forgeFolderInfo ffi in opened_folders)
                            {
                                checkFolder(ffi.folder_id);
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
                // Final pass: each file still in the map is deleted, or else recorded in the
                // result.
                cache.try_transaction_rollback((SQLiteConnection dbc) =>
                {
                    foreach (var file_info in fileMap)
                    {
                        GCItem gc_item = file_info.Value;

                        bool should_delete = false;
                        CDEsCache.forgeItemInfo fii = dbc.Table<CDEsCache.forgeItemInfo>().Where(row => row.project_id == gc_item.project_id && row.item_id == gc_item.file_id).FirstOrDefault();
                        // With no item record, or a record without a body, nothing ties the file
                        // to a known item, so it is deleted.
                        if (fii is null || fii.body is null)
                        {
                            should_delete = true;
                        }
                        else
                        {
                            AnswerItemInfo afi = new AnswerItemInfo(fii.body);
                            // The stored version has moved on, so this file belongs to an outdated
                            // version.
                            if (afi.item.version.id != gc_item.version_id)
                            {
                                // remove file with old version
                                should_delete = true;
                            }
                            else if (settings.cde.EnableMaxFileSize && gc_item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024)
                            {
                                should_delete = true;
                            }
                            else if (settings.cde.IsDocsCleaningEnabled())
                            {
                                // Thumbnails are aged by their own opening time and main files by
                                // theirs.
                                DateTime timestamp = gc_item.thumbnail ? fii.thumbnail_opened_at : fii.opened_at;
                                if (settings.cde.IsShouldRemoveDocByLastOpeningDate(timestamp))
                                {
                                    should_delete = true;
                                }
                                else
                                {
                                    // opening timestamp does not updated when the file is synced, so use latest of them
                                    DateTime last_sync_date = timestamp > fii.synced_at ? timestamp : fii.synced_at;
                                    // Example: opened 10 days ago but synced 2 days ago, the sync
                                    // check sees 2 days, so a recent sync protects a file that has
                                    // not been opened lately.
                                    if (settings.cde.IsShouldRemoveDocByLastSyncDate(last_sync_date))
                                    {
                                        should_delete = true;
                                    }
                                }
                            }
                        }
                        if (should_delete)
                        {
                            try
                            {
                                // Both branches continue, so a file that could not be deleted is
                                // also left out of the result.
                                gc_item.file.Delete();
                                continue;
                            }
                            catch (Exception e)
                            {
                                Log.Write(e.ToString());
                                continue;
                            }
                        }
                        // Survivors are only reported when the total-size limit is enabled;
                        // last_open is always the item's main opening time, even for a thumbnail.
                        if (settings.cde.EnableMaxTempSize)
                            res.Add(new GCLastOpenFile { last_open = fii.opened_at, file = gc_item.file });
                    }
                    return ResultInfo.Ok;
                });
            }
            catch (Exception e)
            {
                // Any exception ends GC; it is logged, and whatever the result holds by then is
                // returned.
                Log.Write(e.ToString());
            }
            return res;
        }

        /// <summary>
        /// Passes a null project id, which the other overload hands to checkProjectId by reference.
        /// </summary>
        public static AnswerFolderInfo GetCachedFolderByFileId(ralveto.Project project, string file_id)
        {
            return GetCachedFolderByFileId(project, null, file_id);
        }

        /// <summary>
        /// Finds the first cached folder whose contents list the item and returns that folder's
        /// info. It returns null when no folder lists the item or when the folder row has no body.
        /// </summary>
        public static AnswerFolderInfo GetCachedFolderByFileId(ralveto.Project project, string project_id, string file_id)
        {
            CDEsCache cache = project.cdesCache;
            {
                // The check result is ignored; the search runs with whatever project_id holds
                // afterwards.
                ResultInfo result_info = checkProjectId(project, ref project_id);
            }
            AnswerFolderInfo folder = null;
            cache.try_transaction_rollback((SQLiteConnection dbc) =>
            {
                // Every contents row is scanned and each body of the project is parsed, so the
                // cost grows with the whole cache.
                foreach (var fi in dbc.Table<CDEsCache.forgeFolderContents>().Deferred())
                {
                    if (fi.project_id == project_id && fi.body != null)
                    {
                        AnswerFolderContents contents = new AnswerFolderContents(fi.body, false);
                        foreach(ItemInfo ii in contents.items)
                        {
                            if(ii.id == file_id)
                            {
                                string folder_id = fi.folder_id;
                                CDEsCache.forgeFolderInfo tfi = dbc.Table<CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if(tfi is not null && !string.IsNullOrEmpty(tfi.body))
                                {
                                    folder = new AnswerFolderInfo(tfi.body);
                                }
                                // Returning here ends the lambda and with it the scan, so a later
                                // folder that also lists the item is never looked at.
                                return ResultInfo.Ok;
                            }
                        }
                    }
                }
                return ResultInfo.Ok;
            });
            return folder;
        }

		/// <summary>
		/// Lets Json.NET build objects through non-public parameterless constructors.
		/// </summary>
		private static Newtonsoft.Json.JsonSerializerSettings serializerSettings = new Newtonsoft.Json.JsonSerializerSettings
		{
			ConstructorHandling = Newtonsoft.Json.ConstructorHandling.AllowNonPublicDefaultConstructor
		};

        /// <summary>
        /// Pulls a readable message out of an error body. A body with a jsonapi member is taken
        /// from its first errors entry or from its error member; any other body is read as the
        /// error itself. The result is null when there is no error member or no userMessage, and
        /// empty when parsing throws.
        /// </summary>
        internal static string ParseResponse(string response)
        {
            try
            {
                JsonElement top = JsonDocument.Parse(response).RootElement;
                JsonElement error;
                if (top.TryGetProperty("jsonapi", out JsonElement jsonapi))
                {
                    // A version other than 1.0 is only logged; parsing goes on.
                    string version = jsonapi.GetProperty("version").GetString();
                    if (version != "1.0")
                        Log.Write("Forge.ParseResponse: unexpected version " + version);
                    if (top.TryGetProperty("errors", out JsonElement errors) && errors.GetArrayLength() > 0)
                        error = errors[0];
                    else if (!top.TryGetProperty("error", out error))
                    {
                        Log.Write("Forge.ParseResponse: no 'error' neither 'error' fields found at response " + response);
                        return null;
                    }
                }
                else
                {
                    error = top;
                }

                string msg = null;
                if (error.TryGetProperty("userMessage", out JsonElement userMessage))
                {
                    msg = userMessage.GetString();
                    // An empty userMessage is replaced by developerMessage, a newline and the
                    // "more info" text. If either of those is absent, GetProperty throws and the
                    // catch below returns an empty string.
                    if (string.IsNullOrEmpty(msg))
                        msg = error.GetProperty("developerMessage").GetString() + Environment.NewLine + error.GetProperty("more info").GetString();
                }
                return msg;
            }
            catch (Exception e)
            {
                Log.Write("Forge: failed to parse error response " + response + " (" + e.Message + ")");
                // An empty string, unlike null, tells the caller that the body could not be read.
                return string.Empty;
            }
        }

        // https://forge.autodesk.com/en/docs/data/v2/reference/http/hubs-GET/

        public class Hub
        {
            // points to Json where current object has been parsed from
            public JToken json { get; private set; } = null;

            // will be "hubs"
            public string type { get; private set; }

            public string id { get; private set; } = null;
            public string name { get; private set; } = null;
            public bool IsValid => id != null;

            /// <summary>
            /// Reads type, attributes.name and id from one entry of a hubs reply; IsValid depends
            /// only on id being non-null.
            /// </summary>
            public Hub(JToken json)
            {
                this.json = json;
                type = tryGetString(json, "type");
                name = tryGetString(json, "attributes", "name");
                id = tryGetString(json, "id");
            }
        }

        public class AnswerHubs
        {
            // points to Json where current object has been parsed from
            public JToken json { get; private set; } = null;

            public List<Hub> hubs;

            /// <summary>
            /// Parses the whole reply and keeps only the valid entries of its data array.
            /// </summary>
            public AnswerHubs(string response)
            {
                json = JToken.Parse(response);

                hubs = new List<Hub>();

                // parse hubs
                JToken hsjson = json["data"];
                foreach (JToken hj in hsjson)
                {
                    Hub pi = new Hub(hj);
                    if (pi.IsValid)
                        hubs.Add(pi);
                }
            }
        }

        // https://forge.autodesk.com/en/docs/data/v2/reference/http/hubs-hub_id-projects-GET/

        public class Project
        {
            // points to Json where current object has been parsed from
            public JToken json { get; private set; } = null;

            // will be "projects"
            public string type { get; private set; }

            public string id { get; private set; } = null;
            public string name { get; private set; } = null;
            public bool IsValid => id != null;

            /// <summary>
            /// Same layout as Hub: type, attributes.name and id, with IsValid tied to id.
            /// </summary>
            public Project(JToken json)
            {
                this.json = json;
                type = tryGetString(json, "type");
                name = tryGetString(json, "attributes", "name");
                id = tryGetString(json, "id");
            }
        }

        public class AnswerProjects
        {
            // points to Json where current object has been parsed from
            public JToken json { get; private set; } = null;

            public List<Project> projects;

            /// <summary>
            /// Keeps only the valid entries of the data array, in reply order.
            /// </summary>
            public AnswerProjects(string response)
            {
                json = JToken.Parse(response);

                projects = new List<Project>();

                // parse projects
                JToken pjson = json["data"];
                foreach (JToken pj in pjson)
                {
                    Project pi = new Project(pj);
                    if (pi.IsValid)
                        projects.Add(pi);
                }
            }
        }

        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-POST/
        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-contents-POST/
        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-items-POST/
        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-items-item_id-versions-GET/
        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-items-item_id-POST/

        public class BaseInfo
        {
            // points to Json where current object has been parsed from
            public JToken json { get; private set; } = null;

            // can be "storage", "folders", "items", "versions", "resolved"
            public string type { get; private set; }

            // will be "urn:adsk.wipprod:fs.folder:..." or "urn:adsk.wipprod:dm.lineage:..."
            public string id { get; private set; }

            // display fileName, example: "Bridge-Design.nwd"
            public string name { get; private set; }

            // same as fileName or Copy of ...
            public string displayName { get; private set; }

            public DateTime createTime { get; private set; }
            public string createUserId { get; private set; }
            public string createUserName { get; private set; }
            public DateTime lastModifiedTime { get; private set; }
            public string lastModifiedUserId { get; private set; }
            public string lastModifiedUserName { get; private set; }

            // should only apply to folders or storage instances
            public string parent_folder_id { get; private set; }

            /// <summary>
            /// Returns DateTime.MinValue for null or unparseable text, since TryParse leaves its
            /// out value at that default on failure. The text is parsed with the invariant culture,
            /// and with DateTimeStyles.None a value ending in Z comes back converted to local time.
            /// </summary>
            public static DateTime from(string str)
            {
                DateTime time = DateTime.MinValue;
                if(str != null)
                {
                    DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
                }
                return time;
            }

            /// <summary>
            /// Fills the fields shared by folders, items and versions from one resource object.
            /// parent_folder_id comes from relationships.parent.data.id and is the link that GC
            /// follows up the folder chain.
            /// </summary>
            protected void init(JToken json)
            {
                this.json = json;
                type = tryGetString(json, "type");
                id = tryGetString(json, "id");
                name = tryGetString(json, "attributes", "name");
                displayName = tryGetString(json, "attributes", "displayName");
                createTime = from(tryGetString(json, "attributes", "createTime"));
                createUserId = tryGetString(json, "attributes", "createUserId");
                createUserName = tryGetString(json, "attributes", "createUserName");
                lastModifiedTime = from(tryGetString(json, "attributes", "lastModifiedTime"));
                lastModifiedUserId = tryGetString(json, "attributes", "lastModifiedUserId");
                lastModifiedUserName = tryGetString(json, "attributes", "lastModifiedUserName");
                parent_folder_id = tryGetString(json, "relationships", "parent", "data", "id");
            }

            /// <summary>
            /// Leaves json unset; the subclass must call init(JToken) itself before reading any
            /// field, as ItemInfo(string) does.
            /// </summary>
            protected BaseInfo()
            {
                // this base is expecting more inits
            }

            /// <summary>
            /// A full reply string is unwrapped to its data member before the fields are read.
            /// </summary>
            public BaseInfo(string sjson)
            {
                JToken response = JToken.Parse(sjson);
                init(response["data"]);
            }

            public BaseInfo(JToken json)
            {
                init(json);
            }
        }

        // FolderInfo with extensions
        public class FolderInfo : BaseInfo
        {
            // defined by "relationships": { "parent": { "data": { "id": "urn:adsk.wipprod:fs.folder:..." }, ...

            public DateTime lastModifiedTimeRollup { get; private set; } // "2021-11-04T15:00:14.8500000Z"
            /// <summary>
            /// Read from attributes.objectCount.
            /// </summary>
            public long objectCount { get; private set; } // 2

            // the list of file types to show
            // "attributes": { "extension": { "data": { "visibleTypes": [ "autodesk.bim360:TrackedFile-1.0.0" ] }... }
            public List<string> visibleTypes => tryGetListString(json, "attributes", "extension", "data", "visibleTypes");

            public bool hidden { get; private set; }

            /// <summary>
            /// Runs after the base constructor has stored json, so both constructors can read the
            /// folder-only attributes.
            /// </summary>
            private void init()
            {
                lastModifiedTimeRollup = from(tryGetString(json, "attributes", "lastModifiedTimeRollup"));
                objectCount = tryGetLong(json, "attributes", "objectCount");
                hidden = tryGetBool(json, "attributes", "hidden");
            }

            public FolderInfo(string sjson) : base(sjson)
            {
                init();
            }

            public FolderInfo(JToken json) : base(json)
            {
                init();
            }
        }

        public class VersionInfo : BaseInfo
        {
            public long versionNumber { get; private set; } = -1;    // 1

            public string mimeType { get; private set; } = null; // "application/vnd.autodesk.bim360.cde.headless.generic-1.0+json"
            public long storageSize { get; private set; } = 0; // 1728

            public string fileType { get; private set; } = null;  // "smb"

            // "relationships": { "storage": { 'meta': { 'link': { 'href': ...
            public string storage_href { get; private set; } = null;

            // "relationships": { "thumbnails": { 'meta': { 'link': { 'href': ...
            public string thumbnals_href { get; private set; } = null; // exists only if thumbnail generation is finished

            public string item_id { get; private set; } = null;

            /// <summary>
            /// Reads the version fields from attributes and relationships; item_id names the item
            /// that this version belongs to.
            /// </summary>
            private void init()
            {
                versionNumber = tryGetLong(json, "attributes", "versionNumber");
                mimeType = tryGetString(json, "attributes", "mimeType");
                storageSize = tryGetLong(json, "attributes", "storageSize");
                fileType = tryGetString(json, "attributes", "fileType");
                storage_href = tryGetString(json, "relationships", "storage", "meta", "link", "href");
                thumbnals_href = tryGetString(json, "relationships", "thumbnails", "meta", "link", "href");
                item_id = tryGetString(json, "relationships", "item", "data", "id");
            }

            public VersionInfo(string sjson) : base(sjson)
            {
                init();
            }

            public VersionInfo(JToken json) : base(json)
            {
                init();
            }
        }

        public class ItemInfo : BaseInfo
        {
            public bool hidden { get; private set; } // false

            public VersionInfo version { get; set; }

            private void init()
            {
                hidden = tryGetBool(json, "attributes", "hidden");
            }

            /// <summary>
            /// Uses the protected base constructor, so the order matters. init(data) must set id
            /// before the included versions are matched against it, and before init() reads hidden
            /// from json.
            /// </summary>
            public ItemInfo(string sjson)
            {
                JToken response = JToken.Parse(sjson);
                init(response["data"]);
                JToken included = response["included"];
                if(included != null)
                    foreach(JToken v in included)
                    {
                        string type = tryGetString(v, "type");
                        if(type == "versions")
                        {
                            string item_id = tryGetString(v, "relationships", "item", "data", "id");
                            // Only versions that point back to this item are taken; if several
                            // match, the last one wins, and version stays null when none match.
                            if (item_id == id)
                                version = new VersionInfo(v);
                        }
                    }
                init();
            }

            /// <summary>
            /// Built from a single resource object, version stays null here unless a caller assigns
            /// it through the public setter.
            /// </summary>
            public ItemInfo(JToken json) : base(json)
            {
                init();
            }
        }

        public class AnswerTopFolders
        {
            public JToken json { get; private set; } = null;

            public List<FolderInfo> folders { get; private set; } = null;

            public string ToJson()
            {
                return json.ToString();
            }

            /// <summary>
            /// Every data entry becomes a FolderInfo without a validity check; GC uses these folder
            /// ids as the roots that keep a folder chain alive.
            /// </summary>
            public AnswerTopFolders(string response)
            {
                json = JToken.Parse(response);

                folders = new List<FolderInfo>();

                foreach (var dj in json["data"])
                {
                    folders.Add(new FolderInfo(dj));
                }
            }
        }

        public class AnswerFolderInfo
        {
            public JToken json { get; private set; } = null;

            public FolderInfo folder { get; private set; } = null;

            public string ToJson()
            {
                return json.ToString();
            }

            /// <summary>
            /// Wraps a single-folder reply; folder is built from its data member.
            /// </summary>
            public AnswerFolderInfo(string response)
            {
                json = JToken.Parse(response);

                folder = new FolderInfo(json["data"]);
            }
        }

        public partial class AnswerFolderContents
        {
            // points to Json where current object is being serialized
            public JToken json { get; private set; } = null;

            /// <summary>
            /// GC recurses into these folders and keeps the files of the items listed in the list
            /// below.
            /// </summary>
            public List<FolderInfo> folders { get; private set; }

            public List<ItemInfo> items { get; private set; }

            public string ToJson()
            {
                return json.ToString();
            }
        }
    }
}
