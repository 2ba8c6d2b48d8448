using amazon;
using amazon.lib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using static ralveto.Utils;
using vim.AppOp;

namespace vim
{
    public partial class MarkerAPI
	{
		void postOnMarkerDeleted(Marker m)
		{
            if (enable_events)
            {
				if (OnMarkerDeleted != null)
				{
					if (!ignoreEvents.ContainsKey(m.GUID))
					{
						// The project reference is captured now and compared when the action runs
						// on the main thread, so a notification queued before the project was
						// closed or switched is dropped instead of reaching handlers of the next
						// project.
						var prjRef = projectReference;
						MainThreadActions.Add(() =>
						{
							if (prjRef == projectReference)
							{
								OnMarkerDeleted(m);
							}
						});
					}
				}
			}
		}

		public event Action<Marker> OnMarkerAddedComments = null;
		void postOnMarkerAddedComments(Marker marker)
		{
			if (enable_events && OnMarkerAddedComments != null)
			{
				if (ignoreEvents.ContainsKey(marker.GUID)) return;
				var prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnMarkerAddedComments(marker);
					}
				});
			}
		}
		public event Action<Marker, List<Marker.Comment>> OnCurrentMarkerAddedComments = null;
		void postOnCurrentMarkerAddedComments(Marker marker, List<Marker.Comment> comments)
		{
			if (enable_events && OnCurrentMarkerAddedComments != null)
			{
				if (ignoreEvents.ContainsKey(marker.GUID)) return;
				var prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						// Diff comments that change only fields outside this set are filtered out;
						// if every comment in the batch is such a diff, the handler is not called
						// at all.
						var sharedFields = Marker.Field.Reporter | Marker.Field.Title | Marker.Field.Assigned
							| Marker.Field.Watchers | Marker.Field.Visibility | Marker.Field.Tags
							| Marker.Field.Deadline | Marker.Field.Priority | Marker.Field.StampColor
							| Marker.Field.StampAbbr | Marker.Field.Procore | Marker.Field.CDELinks
							| Marker.Field.DefaultSheet | Marker.Field.CustomStatus | Marker.Field.CustomType
							| Marker.Field.DeletedAt;
						List<Marker.Comment> skip = null;
						foreach (var cmt in comments)
						{
							if (cmt is Marker.DiffComment dcmt && (dcmt.Fields & sharedFields) == 0)
							{
								if (skip == null)
									skip = new();
								skip.Add(cmt);
							}
						}
						if (skip != null)
						{
							// All comments were filtered out, so there is nothing to report.
							if (skip.Count == comments.Count) return; // nothing else
							var temp = new List<Marker.Comment>();
							foreach (var cmt in comments)
								if (!skip.Contains(cmt))
								{
									temp.Add(cmt);
								}
							comments = temp;
						}
						// An empty input list also ends here without calling the handler.
						if (comments.Count > 0)
						{
							OnCurrentMarkerAddedComments(marker, comments);
						}
					}
				});
			}
		}

		public event Action<int> OnMarkersUnreadedComments = null;
		void postOnMarkersUnreadedComments(int count)
		{
            if (enable_events)
            {
				if (OnMarkersUnreadedComments != null)
				{
					var prjRef = projectReference;
					MainThreadActions.Add(() =>
					{
						if (prjRef == projectReference)
						{
							OnMarkersUnreadedComments(count);
						}
					});
				}
			}
		}

		public event Action<Marker, Marker.Field> OnMarkerUploadingChanged = null;
		void postOnMarkerUploadingChanged(Marker m, Marker.Field fields)
		{
			if (enable_events && OnMarkerUploadingChanged != null)
			{
				if (ignoreEvents.ContainsKey(m.GUID)) return;
				var prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnMarkerUploadingChanged(m, fields);
					}
				});
			}
		}

		public event Action<MarkerError> OnMarkersAddedError = null;
		void postOnMarkersAddedError(MarkerError err)
		{
            if (enable_events)
            {
				if (OnMarkersAddedError != null)
				{
					var prjRef = projectReference;
					MainThreadActions.Add(() =>
					{
						if (prjRef == projectReference)
						{
							OnMarkersAddedError(err);
						}
					});
				}
			}
		}

		public static bool IsLocalCoordSystem
		{
			get
			{
                switch (HostApp.id)
                {
					default:
						break;
					case HostApp.Id.Viewer:
					case HostApp.Id.ViewerMobile:
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Markers whose GUID is a key here raise no deleted, added-comments or uploading-changed
		/// notifications.
		/// </summary>
		private ConcurrentDictionary<Guid, Marker> ignoreEvents = new();

		public int TeamChangedCounter {get; private set;} = 0;
		public int TagsChangedCounter {get; private set;} = 0;

		protected internal MarkerAPI()
		{
			// Eleven slots, one per Marker.PropEnum value; GetProps and the add/del loops rely on
			// the same bound of 11.
			propsLists = new List<string>[11];
			propsCounts = new Dictionary<string, int>[11];
			for (int i = 0; i < 11; i++)
			{
				propsLists[i] = new List<string>();
				propsCounts[i] = new Dictionary<string, int>();
			}
			FilterPresets = new FilterPresetsAPI(this);
			Presets = new PresetsAPI(this);
			SearchSets = new SearchSetsAPI(this);
			FavoriteAttribs = new FavoriteAttribsAPI(this);
			LinkPresets = new LinkPresetsAPI(this);
			AppearSets = new AppearSetsAPI(this);
		}

		public bool IsReadOnly()
		{
			return cache.IsReadOnly;
		}

		public bool IsEnableEvents { get { return enable_events; } }

		public bool IsEnable() => (UserInfo.IsLogin || GlobalConfig.IsBinaryConsolidated);

		Web web = new Web();
		public Cache getCache() => cache;
		Cache cache = new Cache();
		public void SetWebAPI(Web web) {this.web = web;}
		public Web GetWebAPI() => web;
		public ProjectReference CurrentProjectReference() => projectReference;
		public Project CurrentProject() => project;
		public bool IsOpen() => projectReference != null;

		public void FlushCache()
		{
		}
		public Marker GetLoaded(Guid guid)
		{
			if (projectReference == null) return null;
			if (markersMap.ContainsKey(guid)) return markersMap[guid];
			return null;
		}
		public void GetAllLoaded(out List<Marker> result)
		{
			if (projectReference == null)
			{
				result = new List<Marker>();
				return;
			}
			result = new List<Marker>(markersList);
		}

		public CustomAPI Custom => cache?.Custom;
		public FilterPresetsAPI FilterPresets { get; private set; }
		public PresetsAPI Presets { get; private set; }
		public SearchSetsAPI SearchSets { get; private set; }
		public FavoriteAttribsAPI FavoriteAttribs { get; private set; }
		public LinkPresetsAPI LinkPresets { get; private set; }
		public AppearSetsAPI AppearSets { get; private set; }

		List<Project.TeamUser> team = new List<Project.TeamUser>();
		Dictionary<Guid, Marker> markersMap = new Dictionary<Guid, Marker>();
		List<Marker> markersList = new List<Marker>();
		List<string> tagsList = new List<string>();

		ResultInfo syncList_lastResultInfo = ResultInfo.Ok;
		/// <summary>
		/// -1 means no count has been sent yet, so the first computed value, even 0, always raises
		/// the event.
		/// </summary>
		int markersUnreadedComments = -1;
		int clashesCount = 0;
		int rclashesCount = 0;
		Dictionary<ProjectReference, SProjectLastAccess> lastAccessMap = new Dictionary<ProjectReference, SProjectLastAccess>();
		DateTime lastAccessMap_updateTime = DateTime.MinValue;
		/// <summary>
		/// Posts only when the count changes, so repeated recalculation with the same result stays
		/// silent.
		/// </summary>
		void sendMarkersUnreadedComments(int count)
		{
			if (markersUnreadedComments != count)
			{
				markersUnreadedComments = count;
				postOnMarkersUnreadedComments(count);
			}
		}
		void updateMarkersUnreadedComments()
		{
			// With events enabled but nobody subscribed, the count is not computed;
			// markersUnreadedComments then keeps its old value.
			if (enable_events && OnMarkersUnreadedComments == null)
				return; // no need to update
			int count = 0;
			if (projectReference != null)
			{
				foreach (Marker m in markersList)
				{
					if (m.UnreadComments > 0)
					{
						bool me = false;
						// Only markers assigned to the current user, or watched by them, count
						// toward the unread total.
						if (UserInfo.IsUserEmailSameAsCurrent(m.Assigned))
						{
							me = true;
						}
						else
						{
							var hs = m.watchersSet;
							if (hs != null)
							{
								if (UserInfo.IsUserEmailInSet(hs)) me = true;
							}
						}
						if (me) count++;
					}
				}
			}
			sendMarkersUnreadedComments(count);
		}

		readonly Dictionary<string, string> _stringIntern = new Dictionary<string, string>();
		/// <summary>
		/// Returns one shared instance per distinct string value; null stays null and an empty
		/// string maps to string.Empty. The table is cleared when the project closes.
		/// </summary>
		public string Intern(string str)
		{
			if (str == null) return null;
			if (str.Length == 0) return string.Empty;
			// Strings already in the runtime intern pool are reused without touching the local
			// table or taking the lock.
			var interned = string.IsInterned(str);
			if (interned != null) return interned;

			lock (_stringIntern)
			{
				if (_stringIntern.TryGetValue(str, out var ret)) return ret;
				_stringIntern.Add(str, str);
			}
			return str;
		}
		public vim.SGridPair Intern(vim.SGridPair sGridPair) => new()
		{
			ItemA = Marker.api.Intern(sGridPair.ItemA),
			ItemB = Marker.api.Intern(sGridPair.ItemB),
		};

		internal List<Marker.Comment> GetOrderComments(Marker marker)
		{
            // With comment caching on, the marker's own cached list is used and the database is
            // not read.
            if (cacheComments && marker.HasCachedOrderComments)
			{
				return marker.orderComments;
			}
			lock (cache.sqlc)
            {
            // The single remembered marker's list is returned as the same instance, so callers
            // share it with GetLastOrderComments.
            if (lastOrderCommentsMarker != null
						&& lastOrderCommentsMarker.GUID == marker.GUID)
                {
				    return lastOrderComments;
			    }
            }
            var comments = cache.GetComments(marker.GUID);
            var result = new List<Marker.Comment>(comments.Count);
            foreach (var comment in comments)
				result.Add(Marker.Comment.create(comment));
            return result;
        }
		internal List<Marker.Comment> GetLastOrderComments(Marker marker)
		{
            lock (cache.sqlc)
            {
                if (lastOrderCommentsMarker != null)
                {
                    if (marker.GUID == lastOrderCommentsMarker.GUID) return lastOrderComments;
                    // Only one marker keeps its comment list remembered; switching to another
                    // marker drops the previous marker's cached comments first.
                    lastOrderCommentsMarker.resetCachedComments();
                }
                lastOrderComments = GetOrderComments(marker);
                // Comments read from the store are marked as posted before fixUnPostedComments
                // resets the ones that were not uploaded yet.
                foreach (var v in lastOrderComments) v.isPosted = true; // cached
                cache.fixUnPostedComments(marker, lastOrderComments);
                lastOrderCommentsMarker = marker;
                return lastOrderComments;
            }
		}

		public void SetCurrentMarkerCallback(GetCurrentMarker callback)=>getCurrentMarker = callback;
		public bool IsCurrentMarker(Marker marker) =>
				marker == null || getCurrentMarker == null? false : getCurrentMarker()?.GUID  == marker.GUID;
		
		GetCurrentMarker getCurrentMarker = null;

		public ResultInfo OpenProject(Project project, bool read_only = false) {
			if (project == null) return new ResultInfo(Result.WrongParameters);
			return OpenProject(new OpenProjectArgs() {
				project = project,
				enable_events = true,
				is_read_only = read_only});
		}
		public ResultInfo OpenProject(OpenProjectArgs args) {
			if (args.project == null) return new ResultInfo(Result.WrongParameters);
			if (!IsEnable()) return new ResultInfo(Result.AccessDenied);

			// Any open project is closed first, so its state and notifications never mix with the
			// new one.
			CloseProject();
			project = args.project;
			projectReference = args.projectReference ?? project.GetProjectReference();
			enable_events = args.enable_events;
			cacheComments = args.cacheComments;

			// Read-only comes from either the caller or the project itself, and also disables
			// marker web operations.
			var read_only = args.is_read_only || project?.IsReadOnly == true;
			web.MarkerOperationEnable(!read_only);

			markersUnreadedComments = -1;

			var result = cache.OpenProject(projectReference, project, args.cacheOnlyMem, read_only);
			if (!result.IsOk) 
			{
				CloseProject(); 
				return result;
			}
			if (Custom == null)
			{
				CloseProject();
				return new ResultInfo(Result.NeedsUpdate);
			}

			tagsList = new(cache.Tags());
			try 
			{
				foreach (var m in cache.All(cacheComments))
				{
					// A marker with an empty custom status or type GUID aborts the whole open with
					// NeedsUpdate, leaving no project open.
					if (m.custom_status_GUID == Guid.Empty || m.custom_type_GUID == Guid.Empty)
					{
						// database contains markers with invalid custom type/status
						CloseProject();
						return new ResultInfo(Result.NeedsUpdate);
					}
					var marker = new Marker(m, cacheComments);
					markersMap.Add(marker.GUID, marker);
					markersList.Add(marker);
					// Local projects build their tag list from marker tags; cloud projects take
					// tags from project params or the server below.
					if (!projectReference.IsCloudProject())
					{
						addTags(marker.Tags);
					}
					// Property lists are filled silently here; a single postAllOnPropChanged
					// follows after all markers are loaded.
					addProps(marker, /*fire_events*/ false);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("MarkerAIP.OpenProject", ex);
				CloseProject();
				return ResultInfo.FromException(ex);
			}

			FilterPresets.OpenProject();
			Presets.OpenProject();
			SearchSets.OpenProject();
			FavoriteAttribs.OpenProject();
			LinkPresets.OpenProject();
			AppearSets.OpenProject();

			if (!read_only) cache.setLogAllOffline();

			postAllOnPropChanged();

			if (projectReference.IsCloudProject())
			{
				uploadingFieldsReset();

				team = cache.teamLoad();
				if (web.MarkerWebOperationEnabled() && !read_only && args.teamUpdate)
					teamUpdate();

				if (project.Params.Permissions != null)
				{
					// Visibility is recalculated without events, since the project is still
					// opening.
					if (cache.setPermissions(project.Params.Permissions, out bool update))
						if (update && !read_only)
							updateVisibility(/*fire_events*/ false);
				}
				else if (web.MarkerWebOperationEnabled() && !read_only)
				{
					permissionsUpdate();
				}
				if (project.Params.markerTags != null)
					setTags(projectReference, project.Params.markerTags);
				else if (web.MarkerWebOperationEnabled() && !read_only)
					tagsUpdate();
			}

			foreach (Marker m in markersList)
			{
				// Everything loaded from the store is first marked posted; fixUnPosted then flags
				// the items still waiting to be uploaded.
				m.isPosted = true; // cached;
                if (cacheComments)
                {
					var comments = m.orderComments;
                    foreach (var cmt in comments) cmt.isPosted = true; // cached
				}
			}
			cache.fixUnPosted(markersMap, cacheComments);

			sendOnProjectAfterLoad();
			updateMarkersUnreadedComments();

			lastAccessOpen(projectReference);
			return ResultInfo.Ok;
		}
#if false // repeat of UpdateAndOpenProject in MarkerAPI.UpdateAndOpenProject.cs
		public async Task<ResultInfo> UpdateAndOpenProject(AppOp.Context ctx, OpenProjectArgs args)
		{
			if (args.project == null) return new ResultInfo(Result.WrongParameters);
			var result = await UpdateProjectMarkers(ctx, args.project.GetProjectReference(), new ProgressInfo.WithProject(args.project));
			// The project is opened only after the marker update reports Ok; otherwise that result
			// is returned unchanged.
			if (Result.Ok != result.state) return result;
			return OpenProject(args);
		}
#endif

        internal void UpdateLocalCoordSystem(bool generate_event = false)
		{
			foreach (Marker m in markersList)
			{
				var sm = cache.GetBody(m.GUID, m.db_id);
				if (sm != null)
                {
					var bind = GetBindTransform(sm.bind3d, out var trans);
					Marker.Field changed = m.updateBind3dCamera(bind, trans, sm.camera);
					changed |= m.updateBind3dSectioncuts(bind, trans, sm.sectioncuts);
					changed |= m.updateBind3dSheet(bind, trans, sm.sheet);
				}
			}
		}

		public void BeforeCloseProject()
		{
			if (projectReference != null)
			{
				sendOnProjectBeforeClose();

				// сбрасываем так, чтобы не выполнялись события во время закрытия(например, в callback это может вызвать проблемы)
				enable_events = false;
			}
		}

		public void CloseProject()
		{
			if (projectReference != null)
			{
				// Kept because projectReference is cleared below but is still needed for saving
				// last-access data.
				var prjRref = projectReference;
				sendOnProjectBeforeClose();

				cache.CloseProject();

				lock (_stringIntern)
				{
					_stringIntern.Clear();
				}

				markersMap.Clear();
				markersList.Clear();
				projectReference = null;
				project = null;

				team.Clear();
				tagsList.Clear();
				isOwner = null;
				lastOrderCommentsMarker = null;
				lastOrderComments = null;
				
				clashesCount = 0;
				rclashesCount = 0;

				foreach (var list in propsLists) list.Clear();
				foreach (var list in propsCounts) list.Clear();

				syncList_executing = false;
				syncList_requestExecute = false;
				syncList_requestResync = false;
				syncList_requestUpdateWorkflowRelatedProps = false;
				cacheOpInExecSyncList = null;

				uploading_WorkflowRelatedProps = false;
				uploading = false;
				uploading_disabled = false;
				uploading_tags = false;
				uploading_custom = false;

				// Tells subscribers the count is now 0, then resets to -1 so the next opened
				// project always reports its first value.
				sendMarkersUnreadedComments(0);
				markersUnreadedComments = -1;

				lastAccessSave(prjRref);

				FilterPresets.CloseProject();
				Presets.CloseProject();
				SearchSets.CloseProject();
				FavoriteAttribs.CloseProject();
				LinkPresets.CloseProject();
				AppearSets.CloseProject();
			}
		}

		public void GetTeam(out List<Project.TeamUser> result)
		{
			if (projectReference == null)
			{
				result = new List<Project.TeamUser>();
				return;
			}
			result = new List<Project.TeamUser>(team);
		}
		public void SetTeam(List<Project.TeamUser> list)
		{
			if (IsOpen() && projectReference.IsCloudProject())
			{
				if (!IsReadOnly())
				{
					team = new List<Project.TeamUser>(list);
					cache.teamSave(team);
					// Ownership is recomputed lazily from the new team on the next IsOwner read.
					isOwner = null;
					postOnTeamChanged();
				}
			}
		}
		void teamUpdate()
		{
			web.Request_ProjectTeam(projectReference, (ResultInfo res, ProjectReference pReference, List<Project.TeamUser> _list) =>
			{
				// A reply for a project that is no longer open is ignored.
				if (!Equals(projectReference, pReference)) return;

				if (res.IsOk)
				{
					Dictionary<int, Project.TeamUser> dict = new();
					List<Project.TeamUser> duble = new();
					foreach (Project.TeamUser u in _list)
					{
						// Later entries with a repeated UserId are removed; the first one for each
						// id is kept.
						if (dict.ContainsKey(u.UserId))
						{
							// duplications on server are possible
							duble.Add(u);
						}
						else
						{
							dict.Add(u.UserId, u);
						}
					}
					foreach (Project.TeamUser d in duble)
					{
						_list.Remove(d);
					}
					SetTeam(_list);
				}
			});
		}
		public void PermissionUpdate()
		{
			if (IsOpen() && projectReference.IsCloudProject() && web.MarkerWebOperationEnabled())
			{
				if (!IsReadOnly())
				{
					permissionsUpdate();
				}
			}
		}
		void permissionsUpdate()
		{
			web.Request_ProjectPermissions(projectReference, (ResultInfo res, ProjectReference pReference, SPermissions p) =>
			{
				if (res.IsOk) SetPermissions(pReference, p);
			});
		}
        public void SetPermissions(ProjectReference pReference, SPermissions p, bool updateProject = true)
		{
			if (IsOpen() && projectReference.IsCloudProject() && Equals(projectReference, pReference))
			{
				if (project != null && !project.IsDisposed && project.Params != null)
				{
					project.Params.Permissions = p;
					project.updateProjectParamPermisions();
				}

				if (cache.setPermissions(p, out bool update))
				{
					if (update && !IsReadOnly()) updateVisibility(true);
					postOnPermissionsChanged();
				}
			}
		}
        public bool IsExistPermissions()
        {
			if (projectReference == null) return false;
			if (!projectReference.IsCloudProject()) return true; // local project was opened
			return cache.permissions != null;
		}
        public bool IsEnable(Marker marker, Marker.OP op)
        {
			if (projectReference == null) return false;
			return cache.IsEnableMarker(marker, op, false);
		}

		bool? isOwner = null;
        public bool? IsOwner
        {
            get
            {
				// Stays null while the team is empty or has no owner, so it is retried on later
				// reads.
				if (isOwner == null && team.Count > 0 && project?.IsDisposed == false)
				{
					var t = team.Find((u) => u.IsOwner);
					if (t != null) isOwner = UserInfo.IsUserEmailSameAsCurrent(t.EMail);
				}
                return isOwner;
            }
        }
		void tagsUpdate()
		{
			web.Request_ProjectTags(projectReference, (ResultInfo res, ProjectReference pReference, List<string> tags) =>
				{
					if (res.IsOk) setTags(pReference, tags);
				});
		}
		void setTags(ProjectReference pReference, List<string> tags)
		{
			if (IsOpen() && projectReference.IsCloudProject() && Equals(projectReference, pReference))
			{
				if (project != null && !project.IsDisposed && project.Params != null) project.Params.markerTags = tags;
				
				// The list instance passed in is kept as-is and also stored in the project params.
				tagsList = tags;
				cache.setTags(tags);
				postOnTagsChanged();
			}
		}
		public void GetTags(out List<string> result)
		{
			if (projectReference == null)
			{
				result = new List<string>();
				return;
			}
			result = new List<string>(tagsList);
		}
		public ResultInfo AddTags(List<string> tags)
		{
			if (tags == null || tags.Count == 0) return new ResultInfo(Result.NoChanges);
			if (!IsOpen())
			{
				Log.Write("AddTags: Project is closed");
				return new ResultInfo(Result.UnexpectedError, "AddTags: Project is closed");
			}
			if (!cache.IsEnable(null, Marker.OP.CreateTag))
			{
				Log.Write("AddTags: AccessDenied");
				return new ResultInfo(Result.AccessDenied);
			}

			List<string> add = new List<string>(tags.Count);
			foreach (var t in tags)
			{
				// Skips tags already known and duplicates within the input; if nothing new
				// remains, NoChanges is returned.
				if (!tagsList.Contains(t) && !add.Contains(t))
                {
					add.Add(t);
				}
			}
			if (add.Count == 0) return new ResultInfo(Result.NoChanges);

			// Tags are written to the store first; the in-memory list changes only if that
			// succeeds.
			var result = cache.addAddedTags(add);
			if (!result.IsOk) return result;
			foreach (var t in add)
			{
				tagsList.Add(t);
			}
			postOnTagsChanged();
			if (projectReference.IsCloudProject()) uploadStep();
			return ResultInfo.Ok;
		}
		public void ResetRClashesEntitiesCache()
		{
			if (projectReference == null) return;
			foreach (var m in markersList)
			{
				m.rclash?.ResetEntitiesCache();
			}
		}

		bool addTags(List<string> tags)
		{
			if (tags == null) return false;
			bool res = false;
			foreach (var tag in tags) if (addTag(tag)) res = true;
			return res;
		}
		bool addTag(string tag)
		{
			if (string.IsNullOrEmpty(tag)) return false;
			if (!tagsList.Contains(tag))
			{
				tagsList.Add(tag);
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool IsExistClashes()
		{
			return clashesCount > 0 || rclashesCount > 0;
		}

        [Obsolete]
        public List<string> GetClashProps(Marker.ClashProp prop)
		{
			return new List<string>();
		}

		public List<string> GetProps(Marker.PropEnum prop)
		{
			var i = (int)prop;
			if (i < 0 || i >= 11) return new List<string>();
			return propsLists[i];
		}
		void addProps(Marker.PropEnum prop, List<string> vals, bool fire_events)
		{
			if (vals == null) return;
			if (vals.Count == 0) return;
			bool changed = false;

			var propCount = propsCounts[(int)prop];
			for (int i = 0; i < vals.Count; i++)
			{
				var val = vals[i];
				if (propCount.ContainsKey(val))
				{
					// propsCounts holds how many markers use each value; the sorted list gains a
					// value only on its first use.
					propCount[val] = propCount[val] + 1;
				}
				else
				{
					propCount.Add(val, 1);
					propsLists[(int)prop].Add(val);
					changed = true;
				}
			}
			if (changed)
			{
				propsLists[(int)prop].Sort();
				if (fire_events) postOnPropChanged(prop);
			}
		}
		void addProps(Marker m, bool fire_events = true)
        {
            if (m.IsExistClash()) clashesCount++;
            if (m.IsExistRClash()) rclashesCount++;
            // Fires only on the move from no clashes to one, not on every added clash.
            if (fire_events && clashesCount+rclashesCount == 1)
                postOnClashesExistChanged();

			for (int prop = 0; prop < 11; prop++)
			{
				var pl = m.getPropList((Marker.PropEnum)prop);
				addProps((Marker.PropEnum)prop, pl, fire_events);
			}
		}
		void delProps(Marker.PropEnum prop, List<string> vals, bool fire_events)
		{
			if (vals == null) return;
			if (vals.Count == 0) return;
			bool changed = false;

			var propCount = propsCounts[(int)prop];
			for (int i = 0; i < vals.Count; i++)
			{
				var val = vals[i];
				if (propCount.ContainsKey(val))
				{
					var cnt = propCount[val] - 1;
					// A value leaves the list only when its last user is removed; removal keeps
					// the list sorted, so no re-sort is needed.
					if (cnt <= 0)
					{
						propsLists[(int)prop].Remove(val);
						propCount.Remove(val);
						changed = true;
					}
					else
					{
						propCount[val] = cnt;
					}
				}
			}
			if (changed && fire_events) postOnPropChanged(prop);
		}
		void delProps(Marker m, bool fire_events = true)
        {
			int pre_count = clashesCount + rclashesCount;
            if (m.IsExistClash()) clashesCount--;
            if (m.IsExistRClash()) rclashesCount--;
			int count = clashesCount + rclashesCount;
            // Fires only when the total drops to zero from a non-zero value.
            if (fire_events && count == 0 && count != pre_count)
                postOnClashesExistChanged();

			for (int prop = 0; prop < 11; prop++)
			{
				var pl = m.getPropList((Marker.PropEnum)prop);
				delProps((Marker.PropEnum)prop, pl, fire_events);
			}
		}
		void changeProps(Marker m, SMarker s, bool direct, bool fire_events = true)
        {
			for (int prop = 0; prop < 11; prop++)
			{
				if (m.getPropDiff(s, (Marker.PropEnum)prop, out var pl, out var pl_add))
				{
					// getPropDiff gives the removed and added values for applying s; when not
					// direct the two are swapped to undo that change.
					if (!direct)
					{
						var temp = pl;
						pl = pl_add;
						pl_add = temp;
					}
					delProps((Marker.PropEnum)prop, pl, fire_events);
					addProps((Marker.PropEnum)prop, pl_add, fire_events);
				}
			}
		}
		void deleteUnVisibility(bool fire_events)
		{
			List<Marker> list = new List<Marker>();
			bool owner = IsEnable(null, Marker.OP.ViewPublicIssue);
			foreach (Marker m in markersList)
			{
				// Markers the user may manage rights for, or can still see, stay; all others are
				// removed from memory and from the store.
				if (IsEnable(m, Marker.OP.ManageProjectRights)) continue;
				if (m.isAvailable(owner, IsOwner)) continue;
				list.Add(m);
			}
			if (list.Count == 0) return;
			List<string> db_ids = null;
			List<Guid> GUIDs = null;
			// An in-memory store deletes by GUID, a database store by GUID string.
			if (cache.OnlyMem) GUIDs = new(list.Count);
			else db_ids = new(list.Count);
			foreach (Marker m in list)
			{
				markersMap.Remove(m.GUID);
				markersList.Remove(m);
				if (fire_events) postOnMarkerDeleted(m);

				delProps(m, fire_events);
				db_ids?.Add(m.GUID.ToString());
				GUIDs?.Add(m.GUID);
			}
			if (GUIDs != null) cache.delete(GUIDs);
			if (db_ids != null) cache.delete(db_ids);
		}
		void resetSyncTime()
		{
			cache.SyncSave(null);
		}
		public void tryReSynk()
		{
            var prjRef = projectReference;
			MainThreadActions.Add(() =>
			{
				if (prjRef == projectReference && !IsSyncListExecuting)
				{
					deleteUnVisibility(true);
					resetSyncTime();
					SyncList();
				}
			});
		}
		void updateVisibility(bool fire_events)
		{
			if (fire_events)
			{
				// While a sync is running, the resync is only flagged, not started in parallel.
				if (IsSyncListExecuting)
				{
					syncList_requestResync = true;
				}
				else
				{
					deleteUnVisibility(fire_events);
					resetSyncTime();
					SyncList(); // сразу пытаемся синхронизироваться, в фоне, для смены прав
				}
			}
			else
			{
				// Without events, no sync is started; only the hidden markers are removed and the
				// sync time is reset.
				deleteUnVisibility(fire_events);
				resetSyncTime();
			}
		}

        public bool IsWebMarkerOperationEnabled()
        {
            return web.MarkerOperationEnabled();

        }

		public bool IsUploading()
		{
			return uploading;
		}

		public void OnConnectionEstablished()
		{
			using var stopwatch = new LogStopwatch("MarkersAPI." + nameof(OnConnectionEstablished));
			if (projectReference == null || !projectReference.IsCloudProject()) return;
			if (!UserInfo.IsLogin) return;
			if (IsReadOnly()) return;
			tagsUpdate();
			cache.setLogAllOffline();
			// A sync requested while offline runs now, unless one is already executing.
			if (!syncList_executing && syncList_requestExecute)
			{
				SyncList();
			}

			FilterPresets.OnConnectionEstablished();
			Presets.OnConnectionEstablished();
			SearchSets.OnConnectionEstablished();
			FavoriteAttribs.OnConnectionEstablished();
			LinkPresets.OnConnectionEstablished();
			AppearSets.OnConnectionEstablished();
		}


        public void SetFlagIsSyncListRequestExecutе()
        {
			syncList_requestExecute = true;
        }
    }
}
