// What the Asite listing and search (CDE/Asite.cs, Asite.FileAndWorkspaceRequests.cs, Asite.TaskDownloadFilesMAO.cs) hand their answers to:
// a parsed body or the ParseError of a body the schema rejects; a listed folder kept in the project's CDE cache (its
// first page's body, its pages' bodies) as the cached listing reads it back (Asite.FolderRequests.cs); a search page's files; the
// folders under the project's root folder.
using System;
using System.Collections.Generic;
using ralveto;
using ShortId = ralveto.CDE.Asite.ShortId;
using Id = ralveto.CDE.Asite.Id;

namespace amazon.lib.CDE
{
	public partial class Asite
	{
		(ResultInfo, T) ParseResponse<T>(string body, Func<string, (ResultInfo, T)> parse, string memberName) where T : class
		{
			try
			{
				return parse(body);
			}
			catch (AsiteResponceException e)
			{
				return (ParseError(e, true, memberName), null);
			}
			catch (Exception e)
			{
				Log.Write(memberName + ".Error: " + e.Message + " parse response: " + body);
				return (new ResultInfo(Result.Failed, memberName + ".Error parse response", e), null);
			}
		}

		private partial class UrlBuilder
		{
			internal string HostName => _hostName;
		}

		private static class FolderItem
		{
			internal static void StorageFolderInfo(AnswerFolderInfo answer, Id folder_id, ShortId shortFolderId, UrlBuilder builder, Project project, bool replacePages)
			{
				if (answer == null || !IsProjectOk(project))
					return;
				string hostName = builder.HostName, workspace = (string)(ShortId)builder.WorkspaceFullId;
				project.cdesCache.try_transaction_commit(dbc =>
				{
					var row = Project.CDEsCache.AsiteGetFolderInfo(dbc, shortFolderId, hostName, workspace);
					bool isNew = row == null;
					row ??= new Project.CDEsCache.asiteFolderInfo { folder_id = (string)shortFolderId, host_name = hostName, workspace = workspace };
					row.body = answer.RawText;
					row.updated_at = DateTime.UtcNow;
					if (isNew) dbc.Insert(row); else dbc.Update(row);
					if (replacePages && answer.RawTexts != null)
					{
						dbc.Table<Project.CDEsCache.asiteFolderInfoPages>().Delete(p => p.asiteFolderInfoId == row.folder_id);
						foreach (string page in answer.RawTexts)
							dbc.Insert(new Project.CDEsCache.asiteFolderInfoPages { asiteFolderInfoId = row.folder_id, body = page });
					}
					return ResultInfo.Ok;
				});
			}

			/// <summary>Adds the page's files lying in a folder of the cache (all when there is none); next is the next page's address, or null.</summary>
			internal static void LoadSearchByFolder(FoldersCache foldersCache, string response, List<File> files, ref string next, bool wholeWord)
			{
				var info = Helpers.ParseHelpers.ParseAsiteResponceXML(response);
				foreach (var file in info.Files ?? Array.Empty<asiteDataListDocumentVO>())
					if (foldersCache == null || foldersCache.TryGet(file.ParentFolderID, out _))
						files.Add(file);
				next = info.URI != null && info.URI.Length > 0 ? info.URI[0] : null;
			}
		}

		public partial class TaskDownloadFilesMAO
		{
			void techFolderSearch(asiteDataListFolderVO folder, Dictionary<ShortId, Folder> ids)
			{
				if (folder == null)
					return;
				ids[folder.FolderID] = folder;
				foreach (var child in folder.Folders ?? Array.Empty<asiteDataListFolderVO>())
					techFolderSearch(child, ids);
			}
		}
	}
}
