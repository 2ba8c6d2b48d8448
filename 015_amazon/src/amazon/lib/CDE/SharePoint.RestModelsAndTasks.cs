/*
 * Models SharePoint REST answers and turns the service's callback requests into awaitable tasks.
 * Each answer class parses a response string with JToken and reads the OData "d" object, plus its
 * "results" array for lists. It then deserializes each entry into model types such as SPFile,
 * SPFolder, FileVersion and SPLibrary, and keeps the parsed JSON so ToJson can return it. Folder
 * and file answers also fill ParentFolderId from other parts of the same answer. Task classes pass
 * a callback to an Instance request method and complete a TaskCompletionSource from it;
 * TaskFileInfo can instead build its answer from the project's SQLite cache.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using vim;


using System.Threading.Tasks;
using System.Collections.Concurrent;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.IO;

namespace amazon.lib.CDE
{
    public partial class SharePoint : CDEBase
    {
        public partial class TaskDownloadFilesMAO
        {
            /// <summary>
            /// Result handed back by the download task: the project the request ran for and the
            /// outcome of the request.
            /// </summary>
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
            }
            private enum ResCheck
            {
                Ok, Exit, Skip, Retry
            }
        }

        public class UserId
        {
            public Metadata __metadata { get; set; }
            public string NameId { get; set; }
            public string NameIdIssuer { get; set; }
        }

        /// <summary>
        /// Lightweight version entry, which can be built from a file's own current version as well
        /// as from a version-list answer.
        /// </summary>
        public class FileVersionShort : IVersionInfo
        {
            public int ID { get; set; }
            public string VersionLabel { get; set; }
            public string Url { get; set; }
            public SPUser CreatedBy { get; set; }
            /// <summary>
            /// Copies only the file's UIVersion and UIVersionLabel, so Url and CreatedBy stay null
            /// and FileName and User give null for such an entry. A null file gives a null entry.
            /// </summary>
            internal static FileVersionShort CreateFromFile(SPFile file)
            {
                if (file == null) return null;
                return new FileVersionShort()
                {
                    ID = file.UIVersion,
                    VersionLabel = file.UIVersionLabel,
                };
            }
            public string FileName { get => Path.GetFileName(Url); }
            public User User => CreatedBy;

            /// <summary>
            /// Splits a packed version number into major and minor parts: major is id / 512 and
            /// minor is id % 512. For example, 1025 gives 2 and 1, so the label is "2.1", and 512
            /// gives "1.0".
            /// </summary>
            public static string GetVersionLabel(int id)
            {
                int major_version = id / 512;
                int minor_version = id % 512;
                return string.Format("{0}.{1}", major_version, minor_version);
            }
        }
        public class FileVersion : FileVersionShort
        {
            public Metadata __metadata { get; set; }
            public string CheckInComment { get; set; }
            public DateTime Created { get; set; }
            public bool IsCurrentVersion { get; set; }
            public string Length { get; set; }
            public int Size { get; set; }
        }

        /// <summary>
        /// Maps a SharePoint user object onto the shared User base through the overrides below.
        /// </summary>
        public class SPUser : User
        {
            public Metadata __metadata { get; set; }
            public int Id { get; set; }
            public bool IsHiddenInUI { get; set; }
            public string LoginName { get; set; }
            public string Title { get; set; }
            public int PrincipalType { get; set; }
            public string Email { get; set; }
            public string Expiration { get; set; }
            public bool IsEmailAuthenticationGuestUser { get; set; }
            public bool IsShareByEmailGuestUser { get; set; }
            public bool IsSiteAdmin { get; set; }
            public UserId UserId { get; set; }
            public string UserPrincipalName { get; set; }

            /// <summary>
            /// Site admins report "Admin" as their type; every other user reports "User".
            /// </summary>
            public override string type => IsSiteAdmin ? "Admin" : "User";

            public override string id => Id.ToString();

            public override string name => Title;

            public override string login => UserPrincipalName;

            public override string ToString() => Title;
        }

        /// <summary>
        /// Parsed answer of a file-versions request. The raw JSON is kept so ToJson can return the
        /// answer unchanged.
        /// </summary>
        public class AnswerItemVersions
        {
            public JToken json { get; private set; }
            public List<FileVersion> versions { get; private set; }
            public string ToJson()
            {
                return json.ToString();
            }
            /// <summary>
            /// If "d" or "d.results" is missing, a log line is written and the list stays empty
            /// rather than null, so callers can still enumerate it.
            /// </summary>
            public AnswerItemVersions(string response)
            {
                json = JToken.Parse(response);

                versions = new List<FileVersion>();
                JToken data = json["d"];
                if (data == null)
                {
                    Log.Write("SharePoint.Versions: no 'd' data");
                    return;
                }

                JToken results = data["results"];
                if (results == null)
                {
                    Log.Write("SharePoint.Versions: no 'results' data");
                    return;
                }

                // Each array element is turned back into text and deserialized on its own into a
                // FileVersion.
                foreach (JToken folder_data in results)
                {
                    versions.Add(JsonConvert.DeserializeObject<FileVersion>(folder_data.ToString()));
                }
            }
        }

        public class TaskItemVersions
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerItemVersions versions;
            }

            /// <summary>
            /// Completes when RequestFileVersions invokes its callback, and never before. A null
            /// item passes a null id on to the request. from_cache is passed straight through to
            /// the request.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, bool revertOrder, string project_id, SPFile item, bool from_cache = false)
            {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();
                Instance.RequestFileVersions(project, item?.id, revertOrder,
                    delegate (ralveto.Project prj, ResultInfo resInfo, AnswerItemVersions versions)
                    {
                        // SetResult may run only once per source, so the task completes with the
                        // first callback call.
                        tcs.SetResult(new Res() { project = prj, resInfo = resInfo, versions = versions });
                    }, false, from_cache);
                return tcs.Task;
            }
        }

        /// <summary>
        /// Shape of the OData "__metadata" object that each REST entity carries. type holds names
        /// such as SP.File or SP.Folder.
        /// </summary>
        public class Metadata
        {
            public string id { get; set; }
            public string uri { get; set; }
            public string type { get; set; }
            public string etag { get; set; }
        }
        /// <summary>
        /// Shape of an OData deferred link, which holds only the uri where the related data can be
        /// fetched.
        /// </summary>
        public class Deferred
        {
            public string uri { get; set; }
        }

        /// <summary>
        /// Fields shared by files and folders as the REST service returns them.
        /// </summary>
        public class Item : ICDEItem
        {
            public Metadata __metadata { get; set; }
            public SPUser Author { get; set; }
            public SPUser ModifiedBy { get; set; }
            public bool Exists { get; set; }

            public string Name { get; set; }
            /// <summary>
            /// Lower-case alias for Name, used by the ICDEItem contract; both read and write the
            /// same value.
            /// </summary>
            public string name { get => Name; set => Name = value; }

            public string ServerRelativeUrl { get; set; }
            public DateTime TimeCreated { get; set; }
            public DateTime TimeLastModified { get; set; }
            public string UniqueId { get; set; }
            public virtual string id { get => UniqueId; }
            /// <summary>
            /// Turns the server-relative URL into its parent path using forward slashes. For
            /// example, "/sites/a/Docs/f.txt" gives "/sites/a/Docs": GetDirectoryName may use the
            /// platform separator, so the Replace puts the slashes back.
            /// </summary>
            public string ParentFolderUrl { get => ServerRelativeUrl == null ? null : Path.GetDirectoryName(ServerRelativeUrl).Replace(Path.DirectorySeparatorChar, '/'); }

            /// <summary>
            /// Not part of the item JSON; the answer parsers set it from the enclosing folder or
            /// from the item's properties.
            /// </summary>
            public string ParentFolderId { get; protected internal set; }
            public string Title { get; set; }
        }
        public class AuthorRef
        {
            public Deferred __deferred { get; set; }
        }

        /// <summary>
        /// File entity. The constant TypeName matches the __metadata type set for files.
        /// </summary>
        public class SPFile : Item
        {
            public const string TypeName = "SP.File";
            public string CheckInComment { get; set; }
            public int CheckOutType { get; set; }
            public long Length { get; set; }
            public int Level { get; set; }
            public object LinkingUri { get; set; }
            public string LinkingUrl { get; set; }
            public int MajorVersion { get; set; }
            public int MinorVersion { get; set; }
            public int UIVersion { get; set; }
            public string UIVersionLabel { get; set; }
            /// <summary>The file's own download address, when the answer gave one.</summary>
            public string ReadDownloadURL { get; set; }

            /// <summary>
            /// As the only constructor, Newtonsoft uses it when deserializing. Properties present
            /// in the JSON, including UniqueId and __metadata, then overwrite what it sets.
            /// </summary>
            public SPFile(string id)
            {
                UniqueId = id;
                __metadata = new Metadata() { type = TypeName };
            }
        }


        /// <summary>
        /// Size and count totals a folder answer may include for its contents.
        /// </summary>
        public class StorageMetrics
        {
            public long TotalSize { get; set; }
			public long TotalFileCount { get; set; }
			public string LastModified { get; set; }
        }

        /// <summary>
        /// Folder entity. Folder answers fill its child lists, which are left unset by plain
        /// deserialization.
        /// </summary>
        public class SPFolder : Item
        {
            public const string TypeName = "SP.Folder";

            public IReadOnlyList<SPFile> ListFiles { get; set; }
            public IReadOnlyList<SPFolder> ListFolders { get; set; }
            public StorageMetrics StorageMetrics { get; set; }
            public bool IsWOPIEnabled { get; set; }
            public int ItemCount { get; set; }
            public object ProgID { get; set; }
            public string WelcomePage { get; set; }

            public override string id { get => UniqueId; }
            /// <summary>The folder's absolute address: its server-relative URL on the host its answer came from.</summary>
            public string Path { get => __metadata?.uri == null || ServerRelativeUrl == null ? null : new Uri(new Uri(__metadata.uri), ServerRelativeUrl).AbsoluteUri; }
            /// <summary>
            /// Three-valued: null when the folder has no server-relative URL, true when a URL is
            /// known but no parent id was set, and false otherwise.
            /// </summary>
            public bool? IsRoot { get => ParentFolderUrl == null ? default(bool?) : ParentFolderId == null; }
            /// <summary>
            /// Same constructor pattern as SPFile: deserialization goes through it, and JSON values
            /// replace the id and metadata it sets.
            /// </summary>
            public SPFolder(string id)
            {
                UniqueId = id;
                __metadata = new Metadata() { type = TypeName };
            }
            /// <summary>
            /// Copies only the id and name into a project external-link shortcut.
            /// </summary>
            public vim.ProjectExternalLinks.Shortcut ToShortcut()
            {
                return new vim.ProjectExternalLinks.Shortcut()
                {
                    path_id = id,
                    name = name
                };
            }
        }

        /// <summary>
        /// List of folders, built either from a folder-list response or from an already parsed
        /// folder answer.
        /// </summary>
        public class AnswerFolders
        {
            public JToken json { get; private set; }
            public IReadOnlyList<SPFolder> folders { get; private set; }
            public string ToJson()
            {
                return json.ToString();
            }
            /// <summary>
            /// Takes the subfolders already parsed by AnswerFolderInfo; json is not set on this
            /// path, and folders is null when the answer or its folder is null.
            /// </summary>
            public AnswerFolders(AnswerFolderInfo answerFolderInfo) 
            {
                folders = answerFolderInfo?.folder?.ListFolders ?? null;
            }
            /// <summary>
            /// Same d/results pattern as the versions answer. The list is published before parsing,
            /// so an answer with missing data still has an empty list.
            /// </summary>
            public AnswerFolders(string response)
            {
                json = JToken.Parse(response);

                List<SPFolder> folders = new List<SPFolder>();
                this.folders = folders;

                JToken data = json["d"];
                if (data == null)
                {
                    Log.Write("SharePoint.Folders: no 'd' data");
                    return;
                }

                JToken results = data["results"];
                if (results == null)
                {
                    Log.Write("SharePoint.Folders: no 'results' data");
                    return;
                }
                
                // Sets the capacity from the element count, so the list grows at most once while
                // the results are added.
                folders.Capacity = results.Count();
                foreach (JToken folder_data in results)
                {
                    folders.Add(JsonConvert.DeserializeObject<SPFolder>(folder_data.ToString()));
                }
            }
        }

        /// <summary>
        /// Single-file answer. file stays null when the response has no "d" object.
        /// </summary>
        public class AnswerFileInfo
        {
            public JToken json { get; private set; }
            public SPFile file { get; private set; }
            public string ToJson()
            {
                return json.ToString();
            }
            public AnswerFileInfo(string response)
            {
                json = JToken.Parse(response);

                JToken data = json["d"];
                if (data == null)
                {
                    Log.Write("SharePoint.Files: no 'd' data");
                    return;
                }

                // A response whose "d" is null returns early, so file remains null.
                file = JsonConvert.DeserializeObject<SPFile>(data.ToString());
                try
                {
                    // The parent id comes from the file's property bag. Any failure here, such as
                    // a missing Properties object, is caught and ignored, leaving ParentFolderId
                    // unset while file stays valid.
                    JToken ParentFolderID = data["Properties"]["vti_x005f_parentid"];

                    file.ParentFolderId = UndecorateUniqueId(ParentFolderID?.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Single-folder answer carrying the folder's direct files and subfolders, each linked back
        /// to this folder through ParentFolderId.
        /// </summary>
        public class AnswerFolderInfo
        {
            public JToken json { get; private set; }
            public SPFolder folder { get; private set; }
            public string ToJson()
            {
                return json.ToString();
            }
            public AnswerFolderInfo(string response)
            {
                json = JToken.Parse(response);

                JToken data = json["d"];
                if (data == null)
                {
                    Log.Write("SharePoint.Files: no 'd' data");
                    return;
                }

                folder = JsonConvert.DeserializeObject<SPFolder>(data.ToString());
                // Expects the answer to have expanded Files and Folders with their "results"
                // arrays.
                folder.ListFiles = JsonConvert.DeserializeObject<List<SPFile>>(data["Files"]["results"].ToString());
				foreach (SPFile file in folder.ListFiles)
				{
                    file.ParentFolderId = folder.id;
				}
				// Subfolders named "Forms" are dropped. Inside the lambda, folder is each
				// subfolder, not the property of this answer.
				folder.ListFolders = JsonConvert.DeserializeObject<List<SPFolder>>(data["Folders"]["results"].ToString()).Where(folder => folder.Name != "Forms").ToList();
				foreach (SPFolder sub_folder in folder.ListFolders)
                {
                    sub_folder.ParentFolderId = folder.id;
                }
                // The parent id and the list title are read through TryGetValue along nested keys,
                // with the class name passed as an extra argument.
                folder.ParentFolderId = data.TryGetValue("ParentFolder", "UniqueId", nameof(AnswerFolderInfo));
                folder.Title = data.TryGetValue("Properties", "vti_x005f_listtitle", nameof(AnswerFolderInfo));
            }
        }

        /// <summary>
        /// Gets one file's info either from the project's SQLite cache or from a live request.
        /// </summary>
        public class TaskFileInfo
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerFileInfo file;
            }
            public Task<Res> DoAsync(ralveto.Project project, string hostName, string site, string file_id, bool from_cache = false)
            {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();
                // The cache path completes the task before returning, so awaiting it does not wait
                // on a request.
                if (from_cache)
                {
                    AnswerFileInfo file = null;
                    ResultInfo resInfo;
                    // If the project fails IsProjectOk, resInfo holds that failure and no cache
                    // read happens.
                    if (IsProjectOk(project, out resInfo))
                    {
                        // The cache read runs inside try_transaction_rollback, and its delegate
                        // always reports Ok. A missing row or an empty body leaves file null while
                        // resInfo is still Ok.
                        resInfo = project.cdesCache.try_transaction_rollback(delegate (SQLite.SQLiteConnection dbc)
                        {
                            ralveto.Project.CDEsCache.sharePointFileInfo cache = SharepointGetFileInfo(dbc, file_id, hostName, site);
                            if (cache != null && !string.IsNullOrEmpty(cache.body))
                            {
                                file = new AnswerFileInfo(cache.body);
                            }
                            return ResultInfo.Ok;
                        });
                    }

                    tcs.SetResult(new Res()
                    {
                        project = project,
                        resInfo = resInfo,
                        file = file,
                    });
                }
                else
                {
                    // The live path completes only when RequestFileInfo calls back. Both trailing
                    // flags are passed as false.
                    Instance.RequestFileInfo(project, hostName, site, file_id,
                        delegate (ralveto.Project prj, ResultInfo resInfo, AnswerFileInfo file)
                        {
                            tcs.SetResult(new Res()
                            {
                                project = prj,
                                resInfo = resInfo,
                                file = file,
                            });
                        }, false, false);
                }
                return tcs.Task;
            }
        }


        /// <summary>
        /// Downloads a file version and reports the local path and file-extension record given to
        /// the callback.
        /// </summary>
        public class TaskFileDowload
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public string path;
                public ralveto.Project.CDEsCache.FileExt fileExt;
            }
            /// <summary>
            /// All optional arguments go unchanged to RequestFileDownloadInt. The task completes on
            /// the first callback call.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, SPFile file, FileVersionShort version, ralveto.Project.CDELink.FileDownloadSrc src = default, int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
            {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();
                Instance.RequestFileDownloadInt(project, file, version,
                    delegate (ralveto.Project prj, ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt)
                    {
                        tcs.SetResult(new Res()
                        {
                            project = prj,
                            resInfo = resInfo,
                            path = path,
                            fileExt = fileExt,
                        });
                    }, src, false, timeout, progress, numAttemps, priority);
                return tcs.Task;
            }
        }

        /// <summary>
        /// A site, built from a search-table row, from project settings or from a title and path.
        /// </summary>
        public class SPSite
        {
            public class Result
            {
                public string Key { get; set; }
                public string Value { get; set; }
                public string ValueType { get; set; }
                public Metadata __metadata { get; set; }
            }

            public class Cells
            {
                public List<Result> results { get; set; }

                /// <summary>
                /// Returns the Value of the first row whose Key matches; a null results list or no
                /// match gives null.
                /// </summary>
                public string FindProp(string key)
                {
                    return results?.Find(res => res.Key == key)?.Value;
                }
            }

            public string Title { get; private set; }
            public string Path { get; private set; }
            public string ParentLink { get; private set; }
            public string SiteId { get; private set; }
            public string WebId { get; private set; }
            /// <summary>
            /// Returns null for sites whose local path starts with "/portals" or
            /// "/sites/appcatalog". A path that GetSiteLocalPath cannot handle throws, and the
            /// catch keeps the site. Null cells give an empty site.
            /// </summary>
            internal static SPSite FromCells(Cells cells)
            {
                var item = new SPSite();
                if (cells != null)
                {
                    item.Path = cells.FindProp("Path");
                    try
                    {
                        string localPath = GetSiteLocalPath(item.Path);
                        if (localPath.StartsWith("/portals") || localPath.StartsWith("/sites/appcatalog")) return null;
                    }
                    catch
                    {
                    }
                    item.Title = cells.FindProp("Title");
                    item.SiteId = cells.FindProp("SiteId");
                    item.WebId = cells.FindProp("WebId");
                    item.ParentLink = cells.FindProp("ParentLink");
                }
                return item;
            }
            /// <summary>
            /// The project's relatedIdString serves as the site path.
            /// </summary>
            internal static SPSite FromProjectParams(ProjectExternalLinks.SharePoint sp)
            {
                var item = new SPSite();
                item.Title = sp.externalSiteName;
                item.Path = sp.relatedIdString;
                return item;
            }
            internal static SPSite FromPathAndTitle(string title, string path)
            {
                return new SPSite()
                {
                    Title = title,
                    Path = EnsureHasSchema(path)
                };
            }
            /// <summary>
            /// Needs all four SharePoint link fields to be set, including the company id, which
            /// FromProjectParams does not read. Each failure gets its own result code.
            /// </summary>
            public static SPSite FromProject(ralveto.Project project, out ResultInfo resultInfo)
            {
                if (project == null)
                {
                    resultInfo = new ResultInfo(amazon.lib.Result.PROJECT_NULL, "project is null");
                    return null;
                }
                ProjectExternalLinks.SharePoint sp = project.Params.ExternalLinks.sharepoint;
                if (sp == null || sp.externalSiteName == null || sp.relatedIdString == null || sp.externalCompanyIdString == null)
                {
                    resultInfo = new ResultInfo(amazon.lib.Result.PROJECT_NOT_HAVE_EXTERNAL_LINKS, "Project not attached to sharepoint");
                    return null;
                }

                resultInfo = ResultInfo.Ok;
                return FromProjectParams(sp);
            }
        }

        public class AnswerSites
        {
            public IReadOnlyList<SPSite> Sites { get; private set; }
            public bool HasMoreData { get; private set; }

            /// <summary>
            /// Builds a new list rather than adding in place, so a Sites list read earlier is left
            /// unchanged.
            /// </summary>
            public void Append(AnswerSites page)
            {
                List<SPSite> sites = new List<SPSite>(Sites);
                sites.AddRange(page.Sites);
                Sites = sites;
            }

            public AnswerSites(string response)
            {
                // Rows are parsed through ParseTableData with FromCells as the row builder, which
                // also reports whether more data remains.
                Sites = ParseTableData<SPSite, SPSite.Cells>(response, SPSite.FromCells, 0L, out bool hasMoreData);
                HasMoreData = hasMoreData;
            }
        }

        /// <summary>
        /// OData shape of a library's image path reference.
        /// </summary>
        public class ImagePathRef
        {
            public Metadata __metadata { get; set; }
            public string DecodedUrl { get; set; }
        }

        /// <summary>
        /// Document library entity, including its root folder when the answer expands it.
        /// </summary>
        public class SPLibrary
        {
            public DateTime Created { get; set; }
            public string Description { get; set; }
            public bool Hidden { get; set; }
            public string Id { get; set; }
            public ImagePathRef ImagePath { get; set; }
            public string ImageUrl { get; set; }
            public SPFolder RootFolder { get; set; }
            public string Title { get; set; }
            public DateTime LastItemDeletedDate { get; set; }
            public DateTime LastItemModifiedDate { get; set; }
            public DateTime LastItemUserModifiedDate { get; set; }
        }

        /// <summary>
        /// Library list answer that can be merged with later pages through Append.
        /// </summary>
        public class AnswerLibraries
        {
            private JToken json { get; set; }
            public IReadOnlyList<SPLibrary> Libraries { get; private set; }
            public string ToJson()
            {
                return json.ToString();
            }

            public bool HasMoreData { get; private set; }

            /// <summary>
            /// Each library token of the page goes after the current last result, so the merged
            /// JSON keeps page order. Json.NET copies a token that already has a parent, so the
            /// page's own JSON stays intact.
            /// </summary>
            public void Append(AnswerLibraries page)
            {
                foreach (JToken spLibraryItem in page.json["d"]["results"])
                {
                    JToken lastJToken = json["d"]["results"].Last;
                    lastJToken.AddAfterSelf(spLibraryItem);
                }
                // The typed list is rebuilt as a new list, just as in AnswerSites.Append.
                List<SPLibrary> Libraries = new List<SPLibrary>(this.Libraries);
				Libraries.AddRange(page.Libraries);
				this.Libraries = Libraries;
            }

            public AnswerLibraries(string response)
            {
                // Names the three library item entity types that are left out of the list.
                bool LibFiltered(string ListItemEntityTypeFullName)
                {
					return
						ListItemEntityTypeFullName == "SP.Data.FormServerTemplatesItem" ||
						ListItemEntityTypeFullName == "SP.Data.SiteAssetsItem" ||
						ListItemEntityTypeFullName == "SP.Data.Style_x0020_LibraryItem";
                }

                json = JToken.Parse(response);

                List<SPLibrary> spLibraries = new List<SPLibrary>();
                Libraries = spLibraries; 

                JToken d = json["d"];
                if (d == null)
                {
                    Log.Write("SharePoint.Libraries: no 'd' data");
                    return;
				}

                // OData gives the next page's address while one remains.
                HasMoreData = d["__next"] != null;
                JToken results = d["results"];
                if (results == null)
                {
                    Log.Write("SharePoint.Libraries: no 'results' data");
                    return;
                }

                spLibraries.Capacity = results.Count();

                foreach (JToken folder_data in results)
                {
                    // An entry without ListItemEntityTypeFullName gives null here, is not matched
                    // by the filter and is kept.
                    if(!LibFiltered(folder_data["ListItemEntityTypeFullName"]?.Value<string>()))
                    {
                        SPLibrary spLibrary = JsonConvert.DeserializeObject<SPLibrary>(folder_data.ToString(Formatting.None));
                        if (spLibrary.RootFolder != null)
                        {
                            // The root folder's Title comes from its property bag, since plain
                            // deserialization does not fill it.
                            spLibrary.RootFolder.Title = folder_data["RootFolder"].TryGetValue("Properties", "vti_x005f_listtitle", nameof(AnswerLibraries));
                        }
                        spLibraries.Add(spLibrary);
                    }
                }
            }
        }
    }

}
