#if ST_API
#else
#pragma warning disable 1591

using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using vim;
using vim.AppOp;

namespace amazon.lib.CDE
{
    public partial class Asite : CDEBase
    {
        private async System.Threading.Tasks.Task<(ralveto.Project project, ResultInfo answer, AnswerItemVersions versions)> RequestItemVersionsAsync(
            string hostName, ralveto.Project project, UrlBuilder builder, bool revertOrder = false)
        {
            ResultInfo ok;
            string answerJsonText;
            (ok, answerJsonText) = await this.RequestApiAsync(hostName, project, (Web.SendRequestAsyncArgs args) =>
            {
                args.requestString = builder.FileVersionsRequestUrl();
                return args;
            }).ConfigureAwait(false);

            if (ok.IsOk)
                try
                {
                    var versions = new AnswerItemVersions(answerJsonText, revertOrder);
                    return (project, ok, versions);
                }
                catch (AsiteResponceException ahre)
                {
                    ResultInfo parse_result = this.ParseError(ahre, builder.RefreshedPerformed, "RequestFileVersionsAsync");

                    if (parse_result.IsOk)
                    {
                        await builder.RefreshDocumentIdAsync(null).ConfigureAwait(false);

                        return await RequestItemVersionsAsync(hostName, project, builder, revertOrder).ConfigureAwait(false);
                    }
                    else
                        return (project, parse_result, null);
                }
                catch (Exception e)
                {
                    Log.Write("Asite.RequestItemVersions.Error: {0} parse response: {1}", e.Message, answerJsonText);
                    return (project, new ResultInfo(Result.BadFileName, "Asite.RequestFileVersions.Error parse response", e),
                        null);
                }

            return (project, ok, null);
        }

        static ResultInfo ReadCachedItemVersions(
            SQLiteConnection dbc,
            ralveto.CDE.Asite.ShortId itemId,
            string hostName,
            ralveto.CDE.Asite.ShortId workspaceId,
            bool revertOrder,
            ref AnswerItemVersions versions)
        {
            var cachedVersions = ralveto.Project.CDEsCache.AsiteGetFileVersions(dbc, itemId, hostName, workspaceId);
            if (cachedVersions != null && !string.IsNullOrEmpty(cachedVersions.body))
                versions = new AnswerItemVersions(cachedVersions.body, revertOrder);

            return ResultInfo.Ok;
        }

        public async System.Threading.Tasks.Task RequestRegionsAsync(System.Action<ResultInfo, IReadOnlyList<Region>> answer, bool answerToMainThread)
        {
            var (ok, regions) = await RequestRegionsAsync(ResourceGuard.App.NewContext("RequestRegions")).ConfigureAwait(false);

            if(answerToMainThread)
                await AsyncUtil.SynchronizationContextUI;

            try
            {
                answer(ok, regions);
            }
            catch (Exception e)
            {
                Log.WriteError("Asite.RequestRegions.answer", e);
            }
        }

        private sealed class CacheGarbageCollector
        {
            public vim.LoadFullCahceAndGCSettings settings;
            public IEnumerable<ralveto.Project.IContent> all_content;
            public List<ralveto.Project.GCLastOpenFile> res;
            public string projectHostName;
            public ralveto.CDE.Asite.ShortId projectWorkspaceId;
            public bool hasRemovedAsiteData;
            public HashSet<ralveto.CDE.Asite.ShortId> alreadyCheckedFolderIds;
            public Dictionary<string, Asite.GCItem> fileMap;

            internal ResultInfo RemoveOrphanFolders(SQLiteConnection dbc)
            {
                var rootFolderInfo = Asite.Instance.AsiteGetFolderInfo(dbc, (ralveto.CDE.Asite.ShortId)Asite.RootFolderID, projectHostName, projectWorkspaceId);
                if (rootFolderInfo != null)
                {
                    asiteDataListFolderVO rootFolder = new Asite.AnswerFolderInfo(rootFolderInfo.body, 0).folder;
                    IsFolderAlive(projectHostName, projectWorkspaceId, (ralveto.CDE.Asite.ShortId)rootFolder.id, rootFolderInfo);
                }

                if (!hasRemovedAsiteData)
                    return new ResultInfo(Result.NothingToDo, null, null);

                return ResultInfo.Ok;

                bool IsFolderAlive(string hostName, ralveto.CDE.Asite.ShortId workspaceId, ralveto.CDE.Asite.ShortId folderId, ralveto.Project.CDEsCache.asiteFolderInfo folderInfoDbRec)
                {
                    if (hostName != projectHostName || workspaceId != projectWorkspaceId)
                    {
                        if (!settings.cde.IsDocsCleaningEnabled())
                            return true;

                        folderInfoDbRec = Asite.Instance.AsiteGetFolderInfo(dbc, folderId, hostName, workspaceId);
                        if (folderInfoDbRec != null)
                        {
                            DateTime updatedAt = folderInfoDbRec.updated_at;
                            if (settings.cde.IsShouldRemoveDocByLastUsingDate(updatedAt))
                            {
                                hasRemovedAsiteData = true;
                                dbc.Delete<ralveto.Project.CDEsCache.asiteFolderInfo>(folderInfoDbRec, null);
                            }
                        }
                        return true;
                    }

                    if (folderId == (ralveto.CDE.Asite.ShortId)"0" || alreadyCheckedFolderIds.Contains(folderId))
                        return true;

                    if (folderInfoDbRec == null)
                        folderInfoDbRec = Asite.Instance.AsiteGetFolderInfo(dbc, folderId, hostName, workspaceId);

                    if (folderInfoDbRec != null && !string.IsNullOrEmpty(folderInfoDbRec.body))
                    {
                        asiteDataListFolderVO folder = new Asite.AnswerFolderInfo(folderInfoDbRec.body, 0).folder;
                        if (folder?.ParentFolderID != null &&
                            IsFolderAlive(hostName, workspaceId, (ralveto.CDE.Asite.ShortId)folder.ParentFolderID, null))
                        {
                            alreadyCheckedFolderIds.Add(folderId);
                            return true;
                        }

                        hasRemovedAsiteData = true;
                        dbc.Delete<ralveto.Project.CDEsCache.asiteFolderInfo>(folderInfoDbRec, null);
                        return false;
                    }

                    return false;
                }
            }

            internal ResultInfo KeepContentFiles(SQLiteConnection dbc)
            {
                foreach (ralveto.Project.IContent content in all_content)
                {
                    for (int count = content.Pathes(), i = 0; i < count; i++)
                    {
                        if (content.IsEmpty(i))
                            continue;

                        ralveto.Project.CDELink link = content.GetCDELinkByIndex(i);
                        if (link == null || link.Provider != ExternalServiceName)
                            continue;

                        var fileId = (ralveto.CDE.Asite.ShortId)link.FileId;
                        var fileInfo = Asite.AsiteGetFileInfo(dbc, fileId, link.CompanyId, (ralveto.CDE.Asite.ShortId)link.ProjectId);
                        if (string.IsNullOrEmpty(fileInfo?.body))
                            continue;

                        Asite.File file = new Asite.AnswerFileInfo(fileInfo.body, null).@file;
                        string cachedFileName = Asite.GetCachedFileName(fileInfo.host_name, (ralveto.CDE.Asite.ShortId)fileInfo.workspace, fileId, (ralveto.CDE.Asite.ShortId)file.RevisionKey);
                        fileMap.Remove(cachedFileName);
                    }
                }

                return ResultInfo.Ok;
            }

            internal ResultInfo KeepMarkerFiles(SQLiteConnection dbc, List<vim.Marker> markers)
            {
                foreach (vim.Marker marker in markers)
                {
                    vim.Marker.CDELinks links = marker.cde_links;
                    if (links == null || links.items == null)
                        continue;

                    foreach (vim.Marker.CDELink markerLink in links.items)
                    {
                        ralveto.Project.CDELink link = markerLink;
                        if (link == null || link.Provider != ExternalServiceName)
                            continue;

                        var fileInfo = Asite.AsiteGetFileInfo(dbc, (ralveto.CDE.Asite.ShortId)link.FileId, link.CompanyId, (ralveto.CDE.Asite.ShortId)link.ProjectId);
                        if (fileInfo == null || string.IsNullOrEmpty(fileInfo.body))
                            continue;

                        Asite.File file = new Asite.AnswerFileInfo(fileInfo.body, null).@file;
                        string cachedFileName = Asite.GetCachedFileName(fileInfo.host_name, (ralveto.CDE.Asite.ShortId)fileInfo.workspace, (ralveto.CDE.Asite.ShortId)link.FileId, (ralveto.CDE.Asite.ShortId)file.RevisionKey);
                        if (!fileMap.ContainsKey(cachedFileName))
                            continue;

                        if (settings.UnloadClosedIssuesContent && vim.Marker.api.Custom.IsCategoryDone(marker))
                        {
                            Asite.GCItem item = fileMap[cachedFileName];
                            try
                            {
                                item.@file.Delete();
                            }
                            catch (Exception e)
                            {
                                Log.Write(e.ToString());
                            }
                        }

                        fileMap.Remove(cachedFileName);
                    }
                }

                return ResultInfo.Ok;
            }

            internal ResultInfo KeepMaoFolderFiles(SQLiteConnection dbc)
            {
                var maoFolders = dbc.Query<ralveto.Project.CDEsCache.asiteFolderInfo>(
                    "SELECT folder_info.folder_id AS folder_id FROM asiteFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.host_name == ? AND folder_info.workspace == ?",
                    true, projectHostName, (string)projectWorkspaceId);

                if (maoFolders != null && maoFolders.Count > 0)
                {
                    var checkedFolderIds = new HashSet<ralveto.CDE.Asite.ShortId>();
                    foreach (var maoFolder in maoFolders)
                        KeepFolderFiles((ralveto.CDE.Asite.ShortId)maoFolder.folder_id);

                    void KeepFolderFiles(ralveto.CDE.Asite.ShortId folderId)
                    {
                        if (checkedFolderIds.Contains(folderId))
                            return;
                        checkedFolderIds.Add(folderId);

                        var folderInfo = Asite.Instance.AsiteGetFolderInfo(dbc, folderId, projectHostName, projectWorkspaceId);
                        if (string.IsNullOrEmpty(folderInfo?.body))
                            return;

                        var folderAnswer = new Asite.AnswerFolderInfo(folderInfo.body, 0);
                        asiteDataListFolderVO folder = folderAnswer.folder;
                        if (folder?.Folders != null)
                            foreach (asiteDataListFolderVO subFolder in folder.Folders)
                                KeepFolderFiles((ralveto.CDE.Asite.ShortId)subFolder.id);

                        folderAnswer.AppendFilesFromPages(dbc, folderInfo.folder_id);
                        if (folderAnswer.Files != null)
                            foreach (Asite.File file in folderAnswer.Files)
                            {
                                string cachedFileName = Asite.GetCachedFileName(projectHostName, projectWorkspaceId, (ralveto.CDE.Asite.ShortId)file.id, (ralveto.CDE.Asite.ShortId)file.RevisionKey);
                                fileMap.Remove(cachedFileName);
                            }
                    }
                }

                return ResultInfo.Ok;
            }

            internal ResultInfo KeepMaoFiles(SQLiteConnection dbc)
            {
                var maoFileInfos = dbc.Query<ralveto.Project.CDEsCache.asiteFileInfo>(
                    "SELECT file_info.file_id AS file_id FROM asiteFileInfo file_info WHERE file_info.mao == ? AND file_info.host_name == ? AND file_info.workspace == ?",
                    true, projectHostName, (string)projectWorkspaceId);

                if (maoFileInfos != null && maoFileInfos.Count > 0)
                {
                    var folderInfos = dbc.Query<ralveto.Project.CDEsCache.asiteFolderInfo>(
                        "SELECT folder_info.folder_id AS folder_id FROM asiteFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.host_name == ? AND folder_info.workspace == ?",
                        false, projectHostName, (string)projectWorkspaceId);

                    if (folderInfos != null && folderInfos.Count > 0)
                    {
                        var maoFiles = new HashSet<ralveto.CDE.Asite.ShortId>();
                        foreach (var maoFileInfo in maoFileInfos)
                            maoFiles.Add(new ralveto.CDE.Asite.ShortId(maoFileInfo.file_id));

                        foreach (var listedFolder in folderInfos)
                            KeepMaoFilesOfFolder((ralveto.CDE.Asite.ShortId)listedFolder.folder_id);

                        void KeepMaoFilesOfFolder(ralveto.CDE.Asite.ShortId folderId)
                        {
                            var folderInfo = Asite.Instance.AsiteGetFolderInfo(dbc, folderId, projectHostName, projectWorkspaceId);
                            if (string.IsNullOrEmpty(folderInfo?.body))
                                return;

                            var folderAnswer = new Asite.AnswerFolderInfo(folderInfo.body, 0);
                            folderAnswer.AppendFilesFromPages(dbc, folderInfo.folder_id);
                            if (folderAnswer.Files != null)
                                foreach (Asite.File file in folderAnswer.Files)
                                {
                                    if (!maoFiles.Contains((ralveto.CDE.Asite.ShortId)file.id))
                                        continue;

                                    string cachedFileName = Asite.GetCachedFileName(projectHostName, projectWorkspaceId, (ralveto.CDE.Asite.ShortId)file.id, (ralveto.CDE.Asite.ShortId)file.RevisionKey);
                                    fileMap.Remove(cachedFileName);
                                }
                        }
                    }
                }

                return ResultInfo.Ok;
            }

            internal ResultInfo RemoveOutdatedFiles(SQLiteConnection dbc)
            {
                foreach (KeyValuePair<string, Asite.GCItem> entry in fileMap)
                {
                    Asite.GCItem item = entry.Value;
                    bool remove = false;

                    var fileInfos = dbc.Query<ralveto.Project.CDEsCache.asiteFileInfo>(
                        "SELECT file_info.file_id AS file_id, file_info.body AS body, file_info.host_name AS host_name, file_info.workspace AS workspace, file_info.synced_at AS synced_at, file_info.opened_at AS opened_at FROM asiteFileInfo file_info WHERE file_info.file_id == ?",
                        item.file_id);

                    uint.TryParse(item.host_name_id, out uint hostNameId);
                    uint.TryParse(item.workspace_id, out uint workspaceId);

                    var fileInfo = fileInfos.Find(fi =>
                        vim.Hash.Int(fi.host_name, 0u) == hostNameId && vim.Hash.Int(fi.workspace, 0u) == workspaceId);

                    if (fileInfo == null || fileInfo.body == null)
                    {
                        remove = true;
                    }
                    else
                    {
                        var fileAnswer = new Asite.AnswerFileInfo(fileInfo.body, null);
                        if (fileAnswer.@file.RevNumber != item.version_id)
                            remove = true;
                        else if (settings.cde.EnableMaxFileSize && item.@file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024)
                            remove = true;
                        else if (settings.cde.IsDocsCleaningEnabled())
                        {
                            if (settings.cde.IsShouldRemoveDocByLastOpeningDate(fileInfo.opened_at))
                                remove = true;
                            else if (settings.cde.IsShouldRemoveDocByLastSyncDate(
                                         fileInfo.opened_at > fileInfo.synced_at ? fileInfo.opened_at : fileInfo.synced_at))
                                remove = true;
                        }
                    }

                    if (remove)
                    {
                        try
                        {
                            item.@file.Delete();
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                        }
                        continue;
                    }

                    if (settings.cde.EnableMaxTempSize)
                        res.Add(new ralveto.Project.GCLastOpenFile { last_open = fileInfo.opened_at, @file = item.@file });
                }

                return ResultInfo.Ok;
            }
        }
    }
}
#endif
