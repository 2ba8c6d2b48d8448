/*
 * Keeps the cached projects list in step with project changes, starts the background worker that
 * loads that list, and wraps the web calls for project pages, license roles, project teams,
 * ownership, removal and content loading. Each async web method calls Web.RequestTryAsync with a
 * method id and name/value string pairs, disposes the returned ResultJson, and turns its JSON (an
 * array or an object) into result types, so most failures come back as a ResultInfo instead of an
 * exception. Each obsolete callback method runs its async counterpart on the thread pool with a
 * new context named after itself, then hands the answer to splitterExe.post. The content methods
 * gather IContent items from a project and pass them to requestContentAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib.WebStorage;
using ralveto;
using ralveto.db;
using ralveto.Utility;
using vim.AppOp;
using static vim.AppOp.ResourceGuard;
using App = vim.AppOp;
using WorkersQueue = vim.WorkersQueue;

namespace amazon.lib
{
    public static partial class RevisionControl    
    {
        /// <summary>
        /// Looks up the cached list item by the project's reference and copies the current Title
        /// param into it. When the project is not in the cached list, nothing changes and no event
        /// fires.
        /// </summary>
        internal static void projectsListDoProjectTitleChanged(Project project)
        {
            ProjectItem projectItem = GetProjectsListItem( project.GetProjectReference());
            if (projectItem != null)
            {
                string title = project.ParamAsString(ProjectParamType.Title);
                projectItem.Title = title;

                // The item is changed even when there are no subscribers. Subscribers get a
                // one-element list holding only the changed item, not the whole list.
                if (OnProjectsListChanged != null)
                {
                    List<ProjectItem> projectItems = new List<ProjectItem>(1) { projectItem };
                    OnProjectsListChanged(projectItems);
                }
            }
        }

        /// <summary>
        /// Works the same way as the title handler, but copies the PreviewSmall param into
        /// SmallPreviewLink and then notifies with the single changed item.
        /// </summary>
        internal static void projectsListDoProjectTrumbUrlChanged(Project project)
        {
            ProjectItem projectItem = GetProjectsListItem(project.GetProjectReference());
            if (projectItem != null)
            {
                string thumbUrl = project.ParamAsString(ProjectParamType.PreviewSmall);
                projectItem.SmallPreviewLink = thumbUrl;

                if (OnProjectsListChanged != null)
                {
                    List<ProjectItem> projectItems = new List<ProjectItem>(1) { projectItem };
                    OnProjectsListChanged(projectItems);
                }
            }
        }

        /// <summary>
        /// Resets IsCachesViewerBranchChanged to false on the cached item, if there is one, and
        /// raises the same single-item notification.
        /// </summary>
        internal static void projectsListDoProjectSyncChanged(Project project)
        {
            ProjectItem projectItem = GetProjectsListItem(project.GetProjectReference());
            if (projectItem != null)
            {
                projectItem.IsCachesViewerBranchChanged = false;

                if (OnProjectsListChanged != null)
                {
                    List<ProjectItem> projectItems = new List<ProjectItem>(1) { projectItem };
                    OnProjectsListChanged(projectItems);
                }
            }
        }

        /// <summary>
        /// Starts a new background load of the projects list, replacing any load still in progress,
        /// and returns the worker so callers can Join it.
        /// </summary>
        static WorkersQueue.Worker Request_GetProjectsList()
        {
            // The flag makes the two static event subscriptions happen once per process. Without
            // it, every reload would attach the handlers again, and each would run once more per
            // event.
            if (false == isInitLastCacheUpdates)
            {
                isInitLastCacheUpdates = true;
                Project.OnLastDateLoadFullCache += OpLastDateLoadFullCache;
                Project.OnLastDateUpdateDB += OpLastDateUpdateDB;
            }

            // A load still running is cancelled and dropped before the new worker is assigned, so
            // only one worker fills the list at a time.
            if (projectsList_worker != null)
            {
                projectsList_worker.cancel();
                projectsList_worker = null;
            }

            // Empties the cached item providers, if that collection exists, before the reload
            // starts.
            _cachedProjectItemProviders?.Clear();

            Work_GetProjectsList w = new Work_GetProjectsList();
            projectsList_worker = WorkersQueue.BeginWork(w);
            // The lambda turns the worker's OnEnded into the static OnProjectsListLoadEnded event.
            // The null-conditional means the call does nothing when there are no subscribers.
            projectsList_worker.OnEnded += (_) => OnProjectsListLoadEnded?.Invoke();
            return projectsList_worker;
        }

        /// <summary>
        /// Routes the load through _loadingRetryLocker.Execute, so every caller goes through that
        /// locker rather than calling loadProjectsListPrivate directly.
        /// </summary>
        public static Task<Void> LoadProjectsListAsync(CancellationToken cancellationToken = default)
        {
            return _loadingRetryLocker.Execute(() => loadProjectsListPrivate(cancellationToken));
        }


        /// <summary>
        /// Loads only while m_projectsList is still null, so once a list exists this returns at
        /// once. The body has no await, so the Start check, the blocking Join on the worker and End
        /// all run on the caller's thread before the task completes. When Start returns false,
        /// nothing is loaded.
        /// </summary>
        private async static Task<Void> loadProjectsListPrivate(CancellationToken cancellationToken)
        {
            if (m_projectsList == null)
            {
                if (Start("GetProjectsList"))
                {
                    Request_GetProjectsList().Join();
                    End();
                }
            }
            
            return new Void();
        }

        #region WebMethods

        /// <summary>
        /// Only ClouderProject instances post an Open statistic, stamped with the current UTC time.
        /// Other project types are ignored without any result.
        /// </summary>
        public static void PostStatisticProjectOpen(ralveto.Project project)
        {
            if (project is ClouderProject cProject)
            {
                cProject.PostStatisticProject(StatisticProjectEvent.Open, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Turns a server date string into a local DateTime. Null, empty, whitespace or unparsable
        /// input gives default(DateTime), which is 1 January of year 1.
        /// </summary>
        internal static DateTime getDate(string dateStr)
        {
            DateTime date = new DateTime( );
            if (!string.IsNullOrWhiteSpace(dateStr))
            {
	            // If it's a Unix timestamp
	            if (double.TryParse(dateStr, out var timestamp)) {
		            // Numeric strings count as Unix seconds from this base. The base has Kind
		            // Unspecified, and ToLocalTime treats that as UTC. For example, "86400"
		            // becomes 1970-01-02 00:00 UTC and is then shifted to the local zone.
		            var dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
		            date = dtDateTime.AddSeconds(timestamp).ToLocalTime();
	            }
	            // Otherwise, it's an ISO 8601 timestamp
	            else if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
		            // With DateTimeStyles.None, a string that carries an offset parses as Local,
		            // and ToLocalTime leaves it unchanged. A string with no offset is Unspecified,
		            // so ToLocalTime treats it as UTC and shifts it.
		            date = date.ToLocalTime();
	            }
            }

            return date;
        }

        /// <summary>
        /// Fetches one page of projects. The returned total is the server's count field, not the
        /// number of items kept. With hideBadProjects, items with a null revision or an id of 0 are
        /// dropped, so the list can be shorter than limit while total stays the same.
        /// </summary>
        public static async Task<(ResultInfo resultInfo, ICollection<ProjectInfo> projects, int total)> RequestListProjectsAsync(Context ctx, int page, int limit, bool hideBadProjects)
        {
            (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectGetList, "page", page.ToString(), "limit", limit.ToString()).ConfigureAwait(false);

            List<ProjectInfo> projects = new List<ProjectInfo>();

            // A failed request returns its own ResultInfo with an empty list and a total of 0. An
            // Ok result with no response body also takes this path and stays Ok.
            if (!resultInfo.IsOk || responseStream == null)
            {
                Log.Write($"RequestListProjects.error result: {resultInfo}, data == null");
                return (resultInfo, projects, 0);
            }

            // A deserialization or ProjectInfo construction failure becomes a RequestError that
            // carries the exception and a total of 0. The list returned still holds any items
            // built before the throw.
            try
            {
                // The using block disposes the response on the normal return and when an exception
                // leaves the block.
                using (responseStream)
                {
                    JListProjects JListProjects = JsonSerializer.Deserialize(
                        responseStream.Data, JListProjectsContext.Default.JListProjects);

                    int total = JListProjects.count;

                    Log.Write($"RequestListProjects: Page {page}, found projects: {JListProjects.data?.Count ?? 0}");
                    if (JListProjects.data != null)
                    {
                        // A null data array skips the loop, so the caller gets an empty list
                        // together with the server's total.
                        foreach (JListProjects.Item item in JListProjects.data)
                        {
                            if (hideBadProjects && (item.revision == null || item.id == 0))
                                continue;
                            
                            ProjectInfo project = new ProjectInfo(item);
                            projects.Add(project);
                        }
                    }

                    return (resultInfo, projects, total);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"RequestListProjects.error: {ex}");
                return (new ResultInfo(Result.RequestError, "Error parse project list", ex), projects, 0);
            }
        }
        
	    /// <summary>
	    /// Reads license roles from either a JSON array or a JSON object whose property values are
	    /// roles. Entries that fail IsValid are dropped. Any other JSON kind gives an empty list
	    /// while resultInfo stays as returned, so it may still be Ok.
	    /// </summary>
	    public static async Task<(ResultInfo, List<EdAccessRoleHeader>)> GetLicenseRoleListAsync(Context ctx, int licenseId)
	    {
		    List<EdAccessRoleHeader> list = new List<EdAccessRoleHeader>();
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.licenseRoleList, Web.LICENSE_ID_TAG, licenseId.ToString()).ConfigureAwait(false);
		    if (resultInfo.IsOk && responseStream != null)
		    {
			    using (responseStream)
			    {
				    if (responseStream.Data.ValueKind == JsonValueKind.Array)
				    {
					    var arr = responseStream.Data;
					    
					    int arrLen = arr.GetArrayLength();
					    for (int i = 0; i < arrLen; i++)
					    {
						    EdAccessRoleHeader item = new EdAccessRoleHeader(arr[i]);
						    if (item.IsValid())
							    list.Add(item);
					    }
				    }
				    else if (responseStream.Data.ValueKind == JsonValueKind.Object)
				    {
					    foreach (JsonProperty c in responseStream.Data.EnumerateObject())
					    {
						    EdAccessRoleHeader item = new EdAccessRoleHeader(c.Value);
						    if (item.IsValid())
							    list.Add(item);
					    }
				    }
			    }
		    }

		    return (resultInfo, list);
	    }

		[Obsolete("Use GetLicenseRoleListAsync")]
	    public static void Request_LicenseRoleList(int licenseId, Action<ResultInfo, int, List<EdAccessRoleHeader>> answer)
	    {
		    // Runs the async call on the thread pool and posts the answer through splitterExe. The
		    // int passed to the callback is always 0.
		    Task.Run(async () =>
		    {
			    var result = await GetLicenseRoleListAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_LicenseRoleList)}"), licenseId);
			    splitterExe.post(() => answer(result.Item1, 0, result.Item2));
		    });
	    }

	    /// <summary>
	    /// Builds a role from role_header plus the first array element, or the first property value
	    /// when the body is an object. An empty array, another JSON kind or a failed request gives
	    /// a null role. The ResultInfo can still be Ok in those cases, so callers must null-check
	    /// the role.
	    /// </summary>
	    public static async Task<(ResultInfo, EdAccessRole)> GetLicenseRoleAsync(Context ctx, int licenseId, EdAccessRoleHeader role_header)
	    {
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.licenseRoleGet, Web.LICENSE_ID_TAG, licenseId.ToString(), "role_id", role_header.Id.ToString()).ConfigureAwait(false);
		    if (resultInfo.IsOk && responseStream != null)
		    {
			    using (responseStream)
			    {
				    if (responseStream.Data.ValueKind == JsonValueKind.Array)
				    {
					    if (responseStream.Data.GetArrayLength() > 0)
					    {
						    EdAccessRole role = new EdAccessRole(role_header);
						    role.set(responseStream.Data[0]);
						    return (resultInfo, role);
					    }
				    }
				    else if (responseStream.Data.ValueKind == JsonValueKind.Object)
				    {
					    // The return inside the loop means only the first property is read. An
					    // object with no properties falls through to the null result.
					    foreach (JsonProperty c in responseStream.Data.EnumerateObject())
					    {
						    var role = new EdAccessRole(role_header);
						    role.set(c.Value);
						    return (resultInfo, role);
					    }
				    }
			    }
		    }

		    return (resultInfo, null);
	    }

	    [Obsolete("Use GetLicenseRoleAsync")]
	    public static void Request_LicenseRole(int licenseId, EdAccessRoleHeader role_header, Action<ResultInfo, EdAccessRole> answer)
	    {
		    Task.Run(async () =>
		    {
			    var result = await GetLicenseRoleAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_LicenseRole)}"), licenseId, role_header);
			    splitterExe.post(() => answer(result.Item1, result.Item2));
		    });
	    }

	    [Obsolete("Use GetLicenseRoleAsync( Context ctx, ...)")]
	    public static Task<(ResultInfo, EdAccessRole)> GetLicenseRoleAsync(int licenseId, EdAccessRoleHeader role_header)
	    {
		    // This overload only creates a context named after the method and forwards to the
		    // context-taking version.
		    return GetLicenseRoleAsync(App.ResourceGuard.App.NewContext("GetLicenseRoleAsync"), licenseId, role_header);
	    }
	    
	    
	    /// <summary>
	    /// Sends the role name and its permissions JSON. On success, a header is read from the
	    /// first array element or the first property value and set on the role. Its Name is
	    /// overwritten with the local name first, so the name the caller sent is kept. The same
	    /// role object is returned even when the request fails, so a non-null role does not mean
	    /// success.
	    /// </summary>
	    public static async Task<(ResultInfo, EdAccessRole)> LicenseRoleCreateAsync(Context ctx, int licenseId, EdAccessRole role)
	    {
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.licenseRoleCreate,
			    Web.LICENSE_ID_TAG, licenseId.ToString(), "name", role.header.Name, "permissions", role.permissions.toJson()).ConfigureAwait(false);
		    if (resultInfo.IsOk && responseStream != null)
		    {
			    using (responseStream)
			    {
				    if (responseStream.Data.ValueKind == JsonValueKind.Array)
				    {
					    if (responseStream.Data.GetArrayLength() > 0)
					    {
						    EdAccessRoleHeader header = new EdAccessRoleHeader(responseStream.Data[0] );
						    header.Name = role.header.Name;
						    role.set(header);
					    }
				    }
				    else if (responseStream.Data.ValueKind == JsonValueKind.Object)
				    {
					    foreach (JsonProperty c in responseStream.Data.EnumerateObject())
					    {
						    EdAccessRoleHeader header = new EdAccessRoleHeader(c.Value);
						    header.Name = role.header.Name;
						    role.set(header);
						    break;
					    }
				    }
			    }
		    }

		    return (resultInfo, role);
	    }

	    [Obsolete("Use LicenseRoleCreateAsync")]
	    public static void Request_LicenseRoleCreate(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer)
	    {
		    Task.Run(async () =>
		    {
			    var result = await LicenseRoleCreateAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_LicenseRoleCreate)}"), licenseId, role);
			    splitterExe.post(() => answer(result.Item1, result.Item2));
		    });
	    }
	    
	    public static async Task<ResultInfo> LicenseRoleEditAsync(Context ctx, int licenseId, EdAccessRole role)
	    {
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.licenseRoleEdit,
			    Web.LICENSE_ID_TAG, licenseId.ToString(), "id", role.header.Id.ToString(), "name", role.header.Name, "permissions", role.permissions.toJson()).ConfigureAwait(false);

		    // The response body is not read; only the ResultInfo tells the caller the outcome.
		    responseStream?.Dispose();
		    return resultInfo;
	    }

	    [Obsolete("Use LicenseRoleEditAsync")]
	    public static void Request_LicenseRoleEdit(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer)
	    {
		    Task.Run(async () =>
		    {
			    var result = await LicenseRoleEditAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_LicenseRoleEdit)}"), licenseId, role);
			    // The callback gets back the same role object that was passed in, unchanged by the
			    // edit call.
			    splitterExe.post(() => answer(result, role));
		    });
	    }
	    
	    /// <summary>
	    /// A migrate_id of 0 leaves out the migrateId parameter entirely. Any other value, negative
	    /// ones included, is sent as migrateId.
	    /// </summary>
	    public static async Task<ResultInfo> LicenseRoleDeleteAsync(Context ctx, int licenseId, int role_id, int migrate_id)
	    {
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = migrate_id != 0 ?
			    await Web.RequestTryAsync(ctx, Web.Methods.licenseRoleDelete, Web.LICENSE_ID_TAG, licenseId.ToString(), "id", role_id.ToString(), "migrateId", migrate_id.ToString()).ConfigureAwait(false) :
			    await Web.RequestTryAsync(ctx, Web.Methods.licenseRoleDelete, Web.LICENSE_ID_TAG, licenseId.ToString(), "id", role_id.ToString()).ConfigureAwait(false);

		    responseStream?.Dispose();
		    return resultInfo;
	    }

	    [Obsolete("Use LicenseRoleDeleteAsync")]
	    public static void Request_LicenseRoleDelete(int licenseId, int role_id, int migrate_id, Action<ResultInfo> answer)
	    {
		    Task.Run(async () =>
		    {
			    var res = await LicenseRoleDeleteAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_LicenseRoleDelete)}"), licenseId, role_id, migrate_id);
			    splitterExe.post(() => answer(res));
		    });
	    }
	    
	    public static async Task<ResultInfo> ProjectTeamRoleEditAsync(Context ctx, ProjectReference projectReference, string uid, int role_id)
	    {
		    // References that are not cloud projects fail with RequestError before any request is
		    // sent.
		    if (!projectReference.IsCloudProject()) // error project
			    return new ResultInfo(Result.RequestError);
		    
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectTeamRoleEdit,
			    Web.PROJECT_ID_TAG, projectReference.BucketName, "role_id", role_id.ToString(), "member_id", uid).ConfigureAwait(false);

		    responseStream?.Dispose();
		    return resultInfo;
	    }

	    [Obsolete("Use ProjectTeamRoleEditAsync")]
	    public static void Request_ProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
	    {
		    Task.Run(async () =>
		    {
			    var res = await ProjectTeamRoleEditAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_ProjectTeamRoleEdit)}"), projectReference, uid, role_id);
			    splitterExe.post(() => answer(res));
		    });
	    }
	    
	    public static async Task<ResultInfo> ProjectTeamRoleDeleteAsync(Context ctx, ProjectReference projectReference, string uid)
	    {
		    // As with the role edit, non-cloud references fail with RequestError before any
		    // request is sent.
		    if (!projectReference.IsCloudProject()) // error project
			    return new ResultInfo(Result.RequestError);
		    
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectTeamRoleDelete,
			    Web.PROJECT_ID_TAG, projectReference.BucketName, "member_id", uid).ConfigureAwait(false);

		    responseStream?.Dispose();
		    return resultInfo;
	    }

	    [Obsolete("Use ProjectTeamRoleEditAsync")]
	    public static void Request_ProjectTeamRoleDelete(ProjectReference projectReference, string uid, Action<ResultInfo> answer)
	    {
		    Task.Run(async () =>
		    {
			    var res = await ProjectTeamRoleDeleteAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_ProjectTeamRoleDelete)}"), projectReference, uid);
			    splitterExe.post(() => answer(res));
		    });
	    }

	    /// <summary>
	    /// Without IsFullTeam, pending invites (Invited: not yet activated) and the robot account
	    /// email are left out. The email comparison ignores case.
	    /// </summary>
	    public static async Task<(ResultInfo, List<Project.TeamUser>)> GetProjectTeamAsync(Context ctx, ProjectReference projectReference, bool IsFullTeam)
	    {
		    List<Project.TeamUser> list = new List<Project.TeamUser>();
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectTeam, Web.PROJECT_ID_TAG, projectReference.BucketName).ConfigureAwait(false);
		    if (resultInfo.IsOk && responseStream != null)
		    {
			    if (!projectReference.IsCloudProject()) // error project
				    resultInfo = new ResultInfo(Result.RequestError, "GetProjectTeam");
			    else
			    {
				    using (responseStream)
				    {
					    // A body that is not an array is reported as RequestError together with an
					    // empty list.
					    if (responseStream.Data.ValueKind != JsonValueKind.Array)
						    resultInfo = new ResultInfo(Result.RequestError, "GetProjectTeam");
					    else
					    {
						    int arrLen = responseStream.Data.GetArrayLength();
						    for (int i = 0; i < arrLen; i++)
						    {
							    Project.TeamUser teamUser = new Project.TeamUser(responseStream.Data[i]);
							    // When IsFullTeam is true every member is kept. Otherwise, invited
							    // members and the one fixed account address are dropped.
							    if (IsFullTeam || !(teamUser.Invited || string.Compare(teamUser.EMail, "robot@example.com", true) == 0))
								    list.Add(teamUser);
						    }
					    }
				    }
			    }
	    
			    return (resultInfo, list);
		    }
		    
		    // A failed request or a missing body returns a new generic RequestError, not the
		    // ResultInfo from the request.
		    return (new ResultInfo(Result.RequestError, $"GetProjectTeam: result is null"), list);
	    }
	    
	    [Obsolete("Use GetProjectTeamAsync")]
	    public static void Request_ProjectTeam(ProjectReference projectReference, bool IsFullTeam, Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer)
	    {
		    Task.Run(async () =>
		    {
			    var result = await GetProjectTeamAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_ProjectTeam)}"), projectReference, IsFullTeam);
			    splitterExe.post(() => answer(result.Item1, projectReference, result.Item2));
		    });
	    }
	    
	    /// <summary>
	    /// The emails are joined with semicolons, so two addresses become one string with a single
	    /// semicolon between them. A result object is built only when the body is a JSON object.
	    /// Otherwise the result is null while ResultInfo may still be Ok.
	    /// </summary>
	    public static async Task<(ResultInfo, ProjectTeamRoleInviteResult)> ProjectTeamRoleInviteAsync(Context ctx, ProjectReference projectReference, IList<string> emails, int role_id)
	    {
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectTeamRoleInvite,
			    Web.PROJECT_ID_TAG, projectReference.BucketName,
			    "emails", string.Join(";", emails),
			    "role_id", role_id.ToString()).ConfigureAwait(false);
		    if (resultInfo.IsOk && responseStream != null && responseStream.Data.ValueKind == JsonValueKind.Object)
		    {
			    using (responseStream)
			    {
				    ProjectTeamRoleInviteResult result = new ProjectTeamRoleInviteResult(responseStream.Data);
				    return (resultInfo, result);
			    }
		    }

		    return (resultInfo, null);
	    }
	    
	    [Obsolete("Use ProjectTeamRoleInviteAsync")]
	    public static void Request_ProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, Action<ResultInfo, ProjectTeamRoleInviteResult> answer)
	    {
		    Task.Run(async () =>
		    {
			    var res = await ProjectTeamRoleInviteAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_ProjectTeamRoleInvite)}"), projectReference, emails, role_id );
			    splitterExe.post(() => answer(res.Item1, res.Item2) );
		    });
	    }

	    public static async Task<ResultInfo> ProjectChangeOwnerAsync(Context ctx, ProjectReference projectReference, string uid, int role_id)
	    {
		    // Non-cloud references fail with RequestError before any request is sent.
		    if (!projectReference.IsCloudProject()) // error project
			    return new ResultInfo(Result.RequestError);

		    string[] pars = null;
		    // A positive role_id adds newOwnerRole_id to the request. A value of 0 or below sends
		    // only the project and member ids.
		    if (role_id > 0)
			    pars = new string[]
			    {
				    Web.PROJECT_ID_TAG, projectReference.BucketName,
				    "team_member_id", uid,
				    "newOwnerRole_id", role_id.ToString()
			    };
		    else
			    pars = new string[]
			    {
				    Web.PROJECT_ID_TAG, projectReference.BucketName,
				    "team_member_id", uid
			    };
		    
		    (ResultInfo resultInfo, Web.ResultJson responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectChangeOwner, pars ).ConfigureAwait(false);

		    responseStream?.Dispose();
		    return resultInfo;
	    }

	    [Obsolete("Use ProjectTeamRoleInviteAsync")]
	    public static void Request_ProjectChangeOwner(ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
	    {
		    Task.Run(async () =>
		    {
			    var res = await ProjectChangeOwnerAsync(App.ResourceGuard.App.NewContext($"{nameof(Request_ProjectChangeOwner)}"), projectReference, uid, role_id);
			    splitterExe.post(() => answer(res));
		    });
	    }


		/// <summary>
		/// Removes a project on the server and locally. An empty BucketName skips all server calls
		/// and only deletes caches. Otherwise, a failed header lookup returns early without
		/// deleting caches. A successful lookup leads to an archive request, which falls back to
		/// projectRemove only when the archive fails with a wrapped WebException. An Ok or NotFound
		/// outcome marks the project as archived in the cached list.
		/// </summary>
		public async static Task<ResultInfo> RemoveProjectAsync(Context ctx, ProjectReference reference)
        {
            // The using declaration disposes the stopwatch when the method exits, on every return
            // path.
            using var sw = new ralveto.Utils.LogStopwatch(nameof(RemoveProjectAsync), null,
                true, true, 10);

            Start("delete project", reference.BucketName);
            ResultInfo resultInfo = ResultInfo.Ok;

            Web.ResultJson responseStream = null;
            if (string.IsNullOrEmpty(reference.BucketName) == false)
            {
                (ResultInfo get_project_info_result, ClouderProjectInfo clouderProjectInfo) = await ClouderProject.GetHeaderAsync(ctx, reference, false).ConfigureAwait(false);
                if (!get_project_info_result.IsOk)
                    return get_project_info_result;

                (resultInfo, responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectArchive, Web.PROJECT_ID_TAG, reference.BucketName).ConfigureAwait(false);
                responseStream?.Dispose();

                // Only a WebRequestWrapException whose error is WebException triggers the
                // fallback. Other failures keep the archive result.
                if (!resultInfo.IsOk && resultInfo.ex is WebRequestWrapException resultInfoExWebReqEx)
                {
                    if (resultInfoExWebReqEx.Wrap.Error == WebRequestWrapErrorEnum.WebException)
                    {
                        (resultInfo, responseStream) = await Web.RequestTryAsync(ctx, Web.Methods.projectRemove, Web.PROJECT_ID_TAG, reference.BucketName ).ConfigureAwait(false);

                        responseStream?.Dispose();
                    }
                }

                // NotFound is treated like success here, so a project already missing on the
                // server still leaves the cached list.
                if (resultInfo.IsOk || resultInfo.res == Result.NotFound)
                {
                    projectsListDoArchiveProject(reference.BucketName);
                }
            }

            // Caches are deleted even when the server calls fail, provided the header lookup did
            // not return early.
            DeleteCaches(reference);

            return resultInfo;
        }

        [Obsolete("Use RequestSheetsMetaAsync")]
        public static void RequestSheetsMeta( Project prj, IEnumerable<Project.IDocument> sheets, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
	        // With no callback, the method returns without sending any request.
	        if (answer is null)
		        return;
	        
	        // Pb Sheets
            var pb = new ProgressMiddleBridge("RequestSheetsMeta", progress);
            Task.Run(async () =>
            {
	            var result = await RequestSheetsMetaAsync(App.ResourceGuard.App.NewContext($"{nameof(RequestSheetsMeta)}"), pb.CreateReporter(), prj, sheets);
	            splitterExe.post(() => answer?.Invoke(result));
            });
        }
        
        /// <summary>
        /// Sheets meta
        /// </summary>
        public static Task<ResultInfo> RequestSheetsMetaAsync( Context ctx, IProgressReporter pr, Project prj, IEnumerable<Project.IDocument> sheets)
        {
	        // Only each sheet's Body is requested, using the FullBodyHierarchyFilter subtype. The
	        // Select is lazy, so the sheets are enumerated when requestContentAsync walks the
	        // list.
	        var list = sheets.Select(item => item.Body);
	        return requestContentAsync(ctx, pr, prj, list, Project.ContentSubtype.FullBodyHierarchyFilter, true);
        }

        public static Task<ResultInfo> RequestUserPropsAsync(Context ctx, IProgressReporter pr, Project prj, int revision)
        {
            ProjectRev projectRev = null;
            // A negative revision passes null instead of looking up a MAIN-branch revision.
            if (revision >= 0)
                projectRev = prj.GetRevision(ProjectBranchType.MAIN, revision);
            return requestUserPropsAsync(ctx, pr, prj, projectRev);
        }

        /// <summary>
        /// Gathers the project user-props content from the main branch, each CAD's user_property
        /// and each library part's scene_user_props, skipping nulls, then requests them all in one
        /// call.
        /// </summary>
        internal static Task<ResultInfo> requestUserPropsAsync(Context ctx, IProgressReporter pr, Project prj, ProjectRev projectRev)
        {
            List<Project.IContent> list = new List<Project.IContent>();
            Project.Content content = prj.UserProps.GetContentFromMainBranch(prj, projectRev);
            if (content != null)
                list.Add(content);

            List<Project.Cad> cadArray = prj.Prj5_GetCadsExcludeHierarchy(projectRev, null);
            foreach (Project.Cad item in cadArray)
            {
                if (item.user_property != null)
                    list.Add(item.user_property);
            }

            List<Project.CadPart> libraryParts = prj.Prj5_GetCadParts(projectRev, null);
            foreach (Project.CadPart LibraryPart in libraryParts)
            {
                if (LibraryPart.scene_user_props != null)
                    list.Add(LibraryPart.scene_user_props);
            }

            return requestContentAsync(ctx, pr, prj, list, true);
        }

        [Obsolete("Use RequestHeadSceneAsync")]
        public static void RequestHeadScene(Project prj, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
	        // With no callback, nothing is requested, as in RequestSheetsMeta.
	        if (answer is null)
		        return;
	        
	        // Pb hscene
            var pb = new ProgressMiddleBridge("RequestHeadScene", progress);
            Task.Run(async () =>
            {
	            var result = await RequestHeadSceneAsync(App.ResourceGuard.App.NewContext($"{nameof(RequestHeadScene)}"), pb.CreateReporter(), prj);
	            splitterExe.post(() => answer?.Invoke(result));
            });
        }
        
        /// <summary>
        /// Gathers the head-scene content for the latest state, passing null everywhere a revision
        /// is taken. User props are added only for non-local projects. Each CAD adds whichever of
        /// property, user_property and body are set. The admin header and entry params are added
        /// when present.
        /// </summary>
        public static Task<ResultInfo> RequestHeadSceneAsync(Context ctx, IProgressReporter pr, Project prj)
        {
	        List<Project.IContent> list = new List<Project.IContent>();
            if (prj.IsLocal == false)
			{
				Project.Content content = prj.UserProps.GetContentFromMainBranch(prj, null);
				if (content != null)
					list.Add(content);
			}

			List<Project.Cad> cadArray = prj.Prj5_GetCadsExcludeHierarchy(null, null);
			foreach (Project.Cad item in cadArray)
			{
				if (item.property != null)
					list.Add(item.property);
				if (item.user_property != null)
					list.Add(item.user_property);
				if (item.body != null)
					list.Add(item.body);
			}

			var libraryParts = prj.Prj5_GetCadParts(null, null);
			// Unlike the other lists, scene_definition is added without a null check.
			foreach ( var libraryPart in libraryParts)
				list.Add(libraryPart.scene_definition);

			var admin_header_content = prj.GetContent(ContentType.ADMIN_HEADER, null);
			if(admin_header_content != null)
				list.Add(admin_header_content);

			var entry_params_content = prj.GetContent(ContentType.ENTRY_PARAMS, null);
			if (entry_params_content != null)
				list.Add(entry_params_content);

			return requestContentAsync(ctx, pr, prj, list, true);
        }


        #endregion WebMethods
    }
}
