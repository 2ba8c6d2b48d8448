/*
 * Keeps the scene's issue markers in step with vim.Marker.api by mirroring each marker as a
 * MarkerComponent in the issues list. Awake subscribes to the API, project, scene, sheet and
 * filter events. OpenedProject must then run to load stamps, filter presets, every marker, the
 * tags and the notification count. After that, the API handlers add, change or delete components
 * and keep the sheet cache, the best-look cache and the filter state current. The user-driven
 * create and update methods build the binding, camera, sheet, snapshot and location data, push it
 * with api.Add or api.Change, and then apply the issue's view. LateUpdate runs the per-frame pin
 * updates only while 3D rendering is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using amazon.lib;
using aux;
using ralveto;
using System.IO;
using Snapshot = vim.Marker.Snapshot;
using Markup = vim.Marker.Markup;
using issue.filter;
using System.Collections.Immutable;
using JetBrains.Annotations;

public class Markers2 : MonoBehaviour
{
	/// <summary>
	/// Resolved through Singleton&lt;Markers2&gt;, so callers share one instance. The static
	/// Create*GO helpers do not use this; they rely on the static fields copied in Awake.
	/// </summary>
	public static Markers2 Instance => Singleton<Markers2>.Instance;

	public enum PinsMode
	{
		ISSUE_TRACKER,
		STAMPS_3D,
		REGULAR
	}

	/// <summary>
	/// changedIssues holds one entry per affected issue. When allIssuesPositionChanged is true,
	/// HandleAndNotifyAllIssuesPositionChanged passes an empty list, and listeners must treat every
	/// issue as moved.
	/// </summary>
	public delegate void MarkersChanged(List<IssueChange> changedIssues, bool allIssuesPositionChanged);

	[SerializeField]
	private Transform issuesContainer;
	[SerializeField]
	private ClashGameObject clashPrefab;
	[SerializeField]
	private SceneIssueGO markerPrefab;
	[SerializeField]
	private SceneStamps stampsContainer;

	[SerializeField]
	private Material issueTextMaterial;
	[SerializeField]
	private Material clashTextMaterial;

	/// <summary>
	/// Static copies of the serialized references, assigned in Awake so that the static factory
	/// methods can instantiate prefabs without an instance. They stay null until Awake has run, so
	/// CreateClashGO, CreateMarkerGO and the stamp helpers must not be called before that.
	/// </summary>
	private static Transform issuesContainerStatic;
	private static SceneStamps stampsContainerStatic;
	private static SceneIssueGO markerPrefabStatic;
	private static ClashGameObject clashPrefabStatic;

	[System.NonSerialized]
	private bool subscribedForIssueVisiblityOrSelection;
	/// <summary>
	/// Starts false, so the first frame in which ShouldRenderIssuePins is true pushes
	/// SetIsRendering(true) to every issue. After that, calls happen only on a flip.
	/// </summary>
	private bool wasIssuePinsRenderedLastFrame;
	/// <summary>
	/// Has one slot per ForceDisableIssueBubblesReason, sized in Awake. The same object is handed
	/// to every MarkerComponent, and its OnChanged makes every issue refresh visibility and
	/// selection.
	/// </summary>
	private FlagsAnyTrue forceDisableIssueBubbles;

	// out of list copy
	public readonly List<MarkerComponent> issues = new List<MarkerComponent>();

	/// <summary>
	/// Mirrors allTags so TagExists is a hash lookup instead of a list scan. RefreshTags rebuilds
	/// both together.
	/// </summary>
	[System.NonSerialized]
	private HashSet<string> tagsHashset = new HashSet<string>();

	/// <summary>
	/// Replaced through the API's out parameter in RefreshTags. GetTags returns this field itself,
	/// so use CloneTagsSet when a separate collection is needed.
	/// </summary>
	[System.NonSerialized]
	private List<string> allTags = new List<string>();

	/// <summary>
	/// Maps markers to sheets. AddMarkersInternal feeds it per marker, the sheet events update it,
	/// and it is cleared on project open and whenever all issue positions are refreshed.
	/// </summary>
	private IssueSheetCache issueSheetCache = new IssueSheetCache();

	public event Action<ralveto.Project> OnLoadedProjectChanged;
	public event Action<MarkerComponent> OnMarkerCreatedByUser;
	public event Action<List<MarkerComponent>> OnMarkersDeleted;
	public event Action<MarkerComponent> OnMarkerCommentsAdded;
	public event Action<MarkerComponent, List<vim.Marker.Comment>> OnCurrentMarkerCommentsAdded;
	public event Action<List<MarkerComponent>> OnMarkersAdded;
	public event MarkersChanged OnMarkersChanged;
	public event Action OnPermissionsChanged;
	public event Action OnTagsChanged;
	public event Action<MarkerComponent> OnCommentsReaded;
	public event Action<MarkerComponent> OnMarkerReaded;
	public event Action OnMarkersSynced;
	public event Action OnMarkersLoaded;
	public event Action<List<vim.MarkerFilterPreset>> OnLoadFiltersWhenProjectOpen;
	public event Action OnMarkersClosedWhenProjectClosed;

	/// <summary>
	/// Starts with a no-op handler. RefreshNotifications invokes it with the new count of issues
	/// that have notifications, and only when that count differs from lastNotificationsCount.
	/// </summary>
	public event System.Action<int> OnNotifiactionsChanged = (int prev) => { };
	/// <summary>
	/// Incremented by SyncComments when a sync starts and decremented once that sync reports 100
	/// percent progress or a non-OK result.
	/// </summary>
	public issue.TasksCounter tasksCounter = new issue.TasksCounter();

	/// <summary>
	/// Starts as MARKERS_FEATURE_LOCKED, so IsMarkersEnabled is false until OpenedProject sets it
	/// to Ok. ShowMarkersLockedMessage chooses its warning from this value.
	/// </summary>
	private ResultInfo openMarkersResult = new ResultInfo(Result.MARKERS_FEATURE_LOCKED, null, null);

	/// <summary>
	/// Both pin-mode properties are passed to every MarkerComponent. A change to either one
	/// refreshes visibility and selection of all issues, through the handler attached in
	/// CreateMarkerByData.
	/// </summary>
	public EventedProperty<bool> IsPinsIssueTrackerMode = new EventedProperty<bool>(false);
	public EventedProperty<bool> IsPinsStamp3DMode = new EventedProperty<bool>(false);

	/// <summary>
	/// Reset to 0 in OpenedProject, so the following RefreshNotifications raises
	/// OnNotifiactionsChanged whenever the loaded project has any issue with notifications.
	/// </summary>
	public int lastNotificationsCount { get; private set; }


	public static bool ShouldRenderIssuePins
	{
		get
		{
			return UnityHelpersShared.IsRendering3D;
		}
	}

	/// <summary>
	/// Only reads the shared marker2bestPosCache by GUID and returns null on a miss; nothing is
	/// computed here. Entries are dropped on project change, zone change, full position refresh,
	/// deletion, replacement view and per-issue position changes.
	/// </summary>
	public BestLookAt2DIssue.LookTransform TryGetBestIssueLookPosition(MarkerComponent comp)
	{
		BestLookAt2DIssue.LookTransform best;
		if (!MarkersHelperShared.marker2bestPosCache.TryGetValue(comp.data.GUID, out best))
		{
			best = null;
		}
		return best;
	}

	private void Awake()
	{
		// Reads the shared map and discards it, so that its initialisation happens during Awake
		// instead of on first use.
		_ = MarkersHelperShared.colorToLocalizationMap;

		// The statics are assigned before any subscription, so event handlers that create game
		// objects already find the prefabs and the container.
		issuesContainerStatic = issuesContainer;
		markerPrefabStatic = markerPrefab;
		clashPrefabStatic = clashPrefab;
		stampsContainerStatic = stampsContainer;
		LSingleton<IssueFadeDistanceController>.Instance.SetTextMaterials(issueTextMaterial, clashTextMaterial);

		// Each handler is attached once per Awake. The API events only update the components that
		// OpenedProject or earlier events have already put into issues.
		vim.Marker.api.OnMarkersAdded += API_HandleMarkersAdded;
		vim.Marker.api.OnMarkerChanged += API_HandleMarkerChanged;
		vim.Marker.api.OnMarkerDeleted += API_HandleMarkerDeleted;
		vim.Marker.api.OnMarkerAddedComments += API_HandleAddedComments;
		vim.Marker.api.OnCurrentMarkerAddedComments += API_HandleCurrentAddedComments;
		vim.Marker.api.OnTagsChanged += API_HandleTagsChanged;
		vim.Marker.api.OnMarkersSynced += API_OnMarkersSynced;
		vim.Marker.api.OnPermissionsChanged += API_OnPermissionsChanged;
		vim.Marker.api.OnProjectBeforeClose += Api_OnProjectBeforeClose;
		LoadedProject.OnProjectWillUnloaded += OnBeforeProjectClosed;
		LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
		SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
		SceneLoader.Instance.SceneClosed += HandleSceneClosed;
		SceneLoader.Instance.SceneLinksMoved += HandleSceneLinksMoved;
		SceneLoader.Instance.OnZonesUpdated += HandleZonesChanged;


		SheetsEventDispatcher.Instance.OnAddedSheets += HandleAddedSheets;
		SheetsEventDispatcher.Instance.OnRemovedSheets += HandleRemovedSheets;
		SheetsEventDispatcher.Instance.OnChangedSheetsBody += HandleChangedSheetsBody;

		LSingleton<IssueFilteringHost>.Instance.OnFiltersChanged += HandleFiltersChanged;

		// The flag set has one entry per enum value, counted by EnumUtil.Count.
		// ToggleForceDisableIssueBubblesFlag maps reasons to indices with EnumUtil.IndexOf, so
		// adding an enum value needs no other change here.
		forceDisableIssueBubbles = new FlagsAnyTrue(EnumUtil.Count<ForceDisableIssueBubblesReason>());
		forceDisableIssueBubbles.OnChanged += HandeIssueVisibilityOrSelectionPropChanged;

		CheckEnumValues();
		LogAfterAppStarts.Log($"UserText.currentCultureDateFormat = \"{TypeHelperShared.currentCultureDateFormat}\"");
	}

	private void LateUpdate()
	{
		// Sampled once per frame, so the flip check and the per-issue updates below use the same
		// value even if rendering state changes mid-frame.
		var renderIssuePins = ShouldRenderIssuePins;
		if (renderIssuePins != wasIssuePinsRenderedLastFrame)
		{
			for (int i = 0, n = issues.Count; i < n; i++)
				issues[i].SetIsRendering(renderIssuePins);
			wasIssuePinsRenderedLastFrame = renderIssuePins;
		}

		// While 3D rendering is off, the pins are told to stop rendering once and then receive no
		// ManualUpdate calls at all.
		if (!renderIssuePins)
			return;

		var sb = SceneBuilder.Instance;
		var cam3d = UnityHelpersShared.Camera3d;
		// A null value tells ManualUpdate the camera is perspective. For example, an orthographic
		// camera with orthographicSize 12 passes 12f, while a perspective camera passes null.
		float? cam3dOrthogonalSize = cam3d.orthographic ? cam3d.orthographicSize : (float?)null;
		for (int i = 0, n = issues.Count; i < n; i++)
			issues[i].ManualUpdate(sb, cam3dOrthogonalSize);
	}

	private void CheckEnumValues()
	{
	}

	public int CountIssuesPassedFilter()
	{
		// Counts the components whose IsPassedFilter is true. The values come from the last Filter
		// call on each component.
		return issues.Count(x => x.IsPassedFilter.Value);
	}

	/// <summary>
	/// Does nothing for a null list. The hash set removes duplicates inside the input. For example,
	/// ["a","b","a"] with allTags ["a"] sends AddTags(["b"]), and input containing only known tags
	/// sends nothing. allTags is not changed here; it is refreshed when the API raises its
	/// tags-changed event.
	/// </summary>
	public void CreateTagsInProjectIfAnyNew([CanBeNull] List<string> tagslist)
	{
		if (tagslist == null)
			return;
		HashSet<string> resNewTags = new HashSet<string>(tagslist.FindAll(t => !allTags.Contains(t)));
		if (resNewTags.Count > 0)
		{
			var newTagNames = resNewTags.ToList();
			vim.Marker.api.AddTags(newTagNames);
		}
	}

	/// <summary>
	/// The caller must already have added the components to issues. Every component is first
	/// included in the sheet cache and only then filtered, as the error message in
	/// CreateMarkerByData requires. OnMarkersAdded fires last, with the same list.
	/// </summary>
	private void AddMarkersInternal(List<MarkerComponent> markerComps, bool filter)
	{
		foreach (var comp in markerComps)
		{
			issueSheetCache.IncludeNewMarkerIntoSheetsCache(comp);
		}
		if (filter)
		{
			foreach (var comp in markerComps)
				Filter(comp);
		}

		if (OnMarkersAdded != null)
			OnMarkersAdded(markerComps);
	}

	/// <summary>
	/// Wraps the single sheet in a list so the cache can reuse its body-changed refresh for a newly
	/// added port.
	/// </summary>
	public void HandleNewPortAddedToTheSheet(ralveto.Project.Sheet sheet)
	{
		issueSheetCache.HandleSheetsBodyChanged(new List<ralveto.Project.Sheet> { sheet });
	}

	private void HandleAddedSheets(PooledReadonlySheetCollection sheets)
	{
		// Each sheet handler skips empty collections, so the cache is only touched when at least
		// one sheet is involved.
		if (sheets.list.Any())
			issueSheetCache.AddSheets(sheets.list);
	}

	private void HandleChangedSheetsBody(PooledReadonlySheetCollection sheets)
	{
		if (sheets.list.Any())
			issueSheetCache.HandleSheetsBodyChanged(sheets.list);
	}

	private void HandleRemovedSheets(PooledReadonlySheetCollection sheets)
	{
		if (sheets.list.Any())
			issueSheetCache.RemoveSheets(sheets.list);
	}

	private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
	{
		// Cached best look positions are cleared before listeners hear about the new project, so
		// they cannot read stale entries from the old one.
		MarkersHelperShared.marker2bestPosCache.Clear();
		OnLoadedProjectChanged?.Invoke(to);
	}

	private void HandleZonesChanged()
	{
		// Zones affect the cached best look positions, so the whole cache is dropped and rebuilt
		// on demand.
		MarkersHelperShared.marker2bestPosCache.Clear();
	}

	/// <summary>
	/// Must run after a project opens and before the marker API handlers can find anything. The
	/// whole block is timed under the "markers" label.
	/// </summary>
	public void OpenedProject()
	{
		using (ralveto.Utils.LogStopwatch.New("markers"))
		{
			// Enables markers first, then loads stamps and filter presets, and then rebuilds
			// issues and the sheet cache from scratch. Components are created unfiltered and then
			// filtered in a second pass. This path raises OnMarkersLoaded, not OnMarkersAdded.
			openMarkersResult = ResultInfo.Ok;
			lastNotificationsCount = 0;
			LoadStamps();
			LoadPresets();

			issues.Clear();
			issueSheetCache.Clear();
			vim.Marker.api.GetAllLoaded(out List<vim.Marker> markers);
			// The capacity only grows. For example, an empty list receiving 250 markers gets
			// capacity 250 up front, so the Add calls below never reallocate.
			if (issues.Capacity < markers.Count)
			{
				issues.Capacity = markers.Count;
			}
			foreach (var data in markers)
			{
				issues.Add(CreateMarkerByData(data, false));
			}

			foreach (var issue in issues)
			{
				Filter(issue);
			}

			RefreshTags();
			RefreshNotifications();

			OnMarkersLoaded?.Invoke();
		}
	}

	private void LoadStamps()
	{
		// Stamps are reloaded from the API's presets before LoadRecent runs, so the recent list is
		// restored against the current presets.
		vim.Marker.api.Presets.GetAllLoaded(out List<vim.MarkerPreset> markerPresets);
		LSingleton<Stamps>.Instance.Reload(markerPresets);
		LSingleton<Stamps>.Instance.LoadRecent();
	}

	private void UnloadStamps()
	{
		// SaveRecent runs before Clear, while the stamps are still loaded.
		LSingleton<Stamps>.Instance.SaveRecent();
		LSingleton<Stamps>.Instance.Clear();
	}

	private void LoadPresets()
	{
		// Hands the project's filter presets to listeners. Nothing is stored on this class.
		vim.Marker.api.FilterPresets.GetAllLoaded(out List<vim.MarkerFilterPreset> filters);
		OnLoadFiltersWhenProjectOpen?.Invoke(filters);
	}

	public List<IssueSheetCache.MarkerCreateData> GetNonClosedSheetMarkers(ralveto.Project.Sheet sheetDoc)
	{
		// Same sheet lookup as GetSheetMarkers, minus any marker whose status falls in the done
		// category, including that helper's fallback.
		return issueSheetCache.GetSheetMarkers(sheetDoc, issues).FindAll(m => !CustomStatusHelper.IsDoneCategoryWithFallBack(m.marker.data));
	}

	public List<IssueSheetCache.MarkerCreateData> GetSheetMarkers(ralveto.Project.Sheet sheetDoc)
	{
		return issueSheetCache.GetSheetMarkers(sheetDoc, issues);
	}

	public List<IssueSheetCache.MarkerCreateData> GetSheetClashMarkers(ralveto.Project.Sheet sheetDoc, MarkerComponent marker)
	{
		return issueSheetCache.GetSheetClashMarkers(sheetDoc, marker);
	}

	public IReadOnlyList<IssueSheetCache.Sheet> GetMarkerSheets(MarkerComponent marker, ClashPair? clashId)
	{
		return issueSheetCache.GetMarkerSheets(marker, clashId);
	}

	public List<IssueSheetCache.Sheet> GetPossibleIssueSheets(MarkerComponent marker, ClashPair? clashId)
	{
		return issueSheetCache.GetPossibleMarkerSheets(marker, clashId);
	}

	/// <summary>
	/// Returns the possible sheets plus a default sheet, and reports through is2dIssue whether the
	/// marker was created on a sheet. It reads selectedData rather than data. For 2D issues, the
	/// default sheet is always null.
	/// </summary>
	public (List<IssueSheetCache.Sheet>, IssueSheetCache.Sheet) GetPossibleIssueSheetsWithDefault(MarkerComponent issue, ClashPair? clashId, out bool is2dIssue)
	{
		IssueSheetCache.Sheet defaultSheetOrNull = null;
		vim.Marker origIssue = issue.selectedData;
		var sheetsListResult = GetPossibleIssueSheets(issue, clashId);
		is2dIssue = MarkersHelperShared.IsMarkerCreatedOnSheet(origIssue);
		if (!is2dIssue)
		{
			// try to restore default sheet
			var defaultSheet = MarkersHelperShared.GetDefaultSheet(origIssue);
			if (defaultSheet != null)
			{
				string defaultUUID = defaultSheet.UUID;
				// A default sheet already in the candidate list is reused as is, so no duplicate
				// entry is added.
				defaultSheetOrNull = sheetsListResult.Find(s => s.UUID == defaultUUID);
				if (defaultSheetOrNull == null)
				{
					// A default sheet missing from the list is appended with the marker's computed
					// position on it. When no position can be computed, it falls back to (0.5,
					// 0.5), the centre in normalised sheet coordinates.
					var pos = MarkersHelperShared.GetMarkerPosForDefaultSheet(issue, defaultSheet);
					defaultSheetOrNull = new IssueSheetCache.Sheet(defaultSheet.UUID, pos ?? 0.5f * Vector2.one);
					sheetsListResult.Add(defaultSheetOrNull);
				}
			}
		}

		return (sheetsListResult, defaultSheetOrNull);
	}

	public List<string> GetTags()
	{
		return allTags;
	}

	public HashSet<string> CloneTagsSet()
	{
		return new HashSet<string>(GetTags());
	}

	public bool TagExists(string tag)
	{
		return tagsHashset.Contains(tag);
	}

	// api handlers
	void API_HandleTagsChanged()
	{
		RefreshTags();
	}

	/// <summary>
	/// Clears and refills tagsHashset from the freshly fetched allTags. Stamps.HandleTagsChanged
	/// and OnTagsChanged are both called only when OnTagsChanged has a subscriber.
	/// </summary>
	private void RefreshTags()
	{
		tagsHashset.Clear();
		vim.Marker.api.GetTags(out allTags);
		foreach (var tag in allTags)
		{
			tagsHashset.Add(tag);
		}

		if (OnTagsChanged != null)
		{
			LSingleton<Stamps>.Instance.HandleTagsChanged();
			OnTagsChanged();
		}
	}

	public static ClashGameObject CreateClashGO()
	{
		return CreateIssue(clashPrefabStatic, issuesContainerStatic);
	}

	public static SceneIssueGO CreateMarkerGO()
	{
		return CreateIssue(markerPrefabStatic, issuesContainerStatic);
	}

	public static SceneStampGO CreateStampGO()
	{
		return stampsContainerStatic.CreateStamp();
	}

	public static SceneIssueBase CreateNewClashStampGO()
	{
		return stampsContainerStatic.CreateClashStamp();
	}

	/// <summary>
	/// Instantiates the prefab under parent and sets only the root object's layer to the markers
	/// layer. Unity's layer assignment does not touch child objects.
	/// </summary>
	public static T CreateIssue<T>(T prefab, Transform parent) where T : MonoBehaviour
	{
		var go = Instantiate(prefab, parent: parent);
		go.gameObject.layer = Clicks3DHelperShared.layerMarkersS;
		return go;
	}

	/// <summary>
	/// Creates the component with the shared bubble-visibility setting, force-disable flags and
	/// pin-mode properties. Its game object is created only while a scene is loaded; otherwise
	/// HandleSceneLoaded creates it later. Every caller in this class passes filter false, because
	/// filtering must wait for the sheet cache.
	/// </summary>
	private MarkerComponent CreateMarkerByData(vim.Marker markerData, bool filter)
	{
		var issueBubbleVisRef = SettingsServiceBase.Instance.CurrentSettings.ShowIssueBubblesIn3D;
		if (!subscribedForIssueVisiblityOrSelection)
		{
			subscribedForIssueVisiblityOrSelection = true;
			issueBubbleVisRef.OnChanged += HandeIssueVisibilityOrSelectionPropChanged;
			IsPinsIssueTrackerMode.OnChanged += HandeIssueVisibilityOrSelectionPropChanged;
			IsPinsStamp3DMode.OnChanged += HandeIssueVisibilityOrSelectionPropChanged;
		}

		var component = new MarkerComponent(
			markerData,
			forceDisableIssueBubbles,
			issueBubbleVisRef,
			IsPinsIssueTrackerMode,
			IsPinsStamp3DMode);
		if (filter)
		{
			Debug.LogError("dont call filtering here wait for issue to be included into sheet cache in AddMarkersInternal");
			Filter(component);
		}
		if (SceneLoader.IsLoaded)
		{
			component.CreateGameObject();
		}
		return component;
	}

	/// <summary>
	/// The bool from the changed property is ignored. Every issue re-evaluates visibility and
	/// selection from all of its inputs.
	/// </summary>
	private void HandeIssueVisibilityOrSelectionPropChanged(bool obj)
	{
		foreach (var issue in issues)
		{
			issue.RefreshVisibilityAndSelection();
		}
	}

	static bool logging => false;

	/// <summary>
	/// Turns a sheet-mapped 3D position and direction into a marker camera. Only the position, the
	/// direction and the configured FOV are used.
	/// </summary>
	static vim.Marker.CameraTransform GetSheet3dPos(Camera cam, Vector3 position3d, Vector3 forward3d)
	{
		Vector3 worldUp = Vector3.right;
		Vector3 worldRight = Vector3.up;
		Vector3 forward = forward3d.normalized;
		
		// When the direction is less steep than about 45.6 degrees from vertical (|dot| below
		// 0.7), the second vector is set to forward and the third to world up projected
		// perpendicular to forward. For example, forward (1,0,0) gives (1,0,0) and (0,1,0).
		// Steeper directions, such as straight down (0,-1,0), keep the fixed right and up axes.
		if (Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < 0.7f)
		{
			worldRight = Vector3.Cross(Vector3.Cross(forward, Vector3.up), forward);
			// The projected vector is flipped if needed, so its y is never negative.
			if (worldRight.y < 0)
				worldRight = worldRight * -1f;

			worldRight.Normalize();
			worldUp = forward;
		}
		return new vim.Marker.CameraTransform(position3d.ToMrkrV3(), worldUp.ToMrkrV3(), worldRight.ToMrkrV3(), SettingsServiceBase.Instance.CurrentSettings.FOV);
	}

	/// <summary>
	/// logging is a constant false, so these messages are dropped. The diagnostic text in the
	/// creation path is still built.
	/// </summary>
	static void DebugLog(string str)
	{
		if (logging)
			Debug.LogWarning(str);
	}

	/// <summary>
	/// A null or empty orig returns next unchanged. Otherwise the two are joined with one newline,
	/// so the first line never starts with a blank.
	/// </summary>
	string AddNextLine(string orig, string next)
	{
		if (string.IsNullOrEmpty(orig))
		{
			return next;
		}
		return orig + "\n" + next;
	}

	/// <summary>
	/// Builds IssueCreateData with applyIssueView true and the external request's data. When a
	/// scene is loaded and the request carries an Isolate operation with a selection, it first
	/// selects those elements and collects their names. Then it hands everything to
	/// UserFinishedMarkerCreation.
	/// </summary>
	public async Task<(Result, MarkerComponent)> UserFinishedExternalMarkerCreation(CancellationToken cancelToken, NN<IssueTemplateData> template, ITextureObject issueScreenshot, vim.Switchback.ToIssue_Request externalCadData, issue.TextureInfo? textureBackground, List<Markup> markups = null)
	{
		var creationData = new IssueCreateData
		{
			templateDataNN = template,
			issueScreenshot = new SnapshotAndPreview(issueScreenshot),
			applyIssueView = true,
			externalCadData = externalCadData,
			textureBackground = textureBackground,
			markups = markups
		};

		// Visual operations are stored only when the list is non-empty; otherwise
		// visual_operations stays at its default.
		if (externalCadData.VisualOperations != null && externalCadData.VisualOperations.Count > 0)
		{
			creationData.visual_operations = SceneBuilder.makeVisualOperationsStorage(externalCadData.VisualOperations);
		}

		if (SceneLoader.IsLoaded && SceneBuilder.Instance != null && externalCadData.VisualOperations != null)
		{
			// Uses the first Isolate operation only. The null-conditional yields null when there
			// is none, and then the selection step is skipped.
			var visOPIsolate = externalCadData.VisualOperations.Find(t => t.op == (int)SceneBuilder.VisualOperationEnum.Isolate)?.selection;
			if (visOPIsolate != null)
			{
				// note: select smartselection
				bool doingSelectionAsync = true;
				// The cancellation callback cancels the tree model request only while the
				// selection await is in progress, because the flag is cleared right after it
				// completes.
				cancelToken.Register(() =>
				{
					if (doingSelectionAsync)
						SceneBuilder.Instance?.TreeModel.RequestCancel();
				});
				var selectionResult = await SceneBuilder.Instance.TreeModel.SetIsSelectedAsync(new ralveto.Project.Props5.Search.SmartSelectionCondition(visOPIsolate));
				doingSelectionAsync = false;
				// A user cancel ends the whole creation with (UserCancel, null) before any marker
				// is built.
				if (selectionResult == SceneBuilder.TreeModelResult.UserCancel)
				{
					return (Result.UserCancel, null);
				}

				using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelToken))
				{
					// Selection names use a token linked to the caller's. Only an OK result stores
					// them; any other non-cancel result continues without names.
					var (selectionNames, selectionNamesResult) = await MarkersHelperShared.GetCurrentSelectionNamesForIssueSave(treeModelCancelToken, false, ralveto.Project.Props5.EntityID.Empty);
					if (selectionNamesResult == SceneBuilder.TreeModelResult.UserCancel)
						return (Result.UserCancel, null);
					if (selectionNamesResult == SceneBuilder.TreeModelResult.OK)
						creationData.selectionNames = selectionNames;
				}
			}
		}

		return await UserFinishedMarkerCreation(cancelToken, creationData);
	}

	/// <summary>
	/// UserFinishedMarkerCreation logs this value and compares it with COPY, RECENT and MULTI_STAMP
	/// for statistics. Manual and MultiStamp are aliases, so a MultiStamp value also counts as
	/// CreatedFromMultiStamp.
	/// </summary>
	public enum CreatedByHelper
	{
		NONE,
		RECENT,
		COPY,
		MULTI_STAMP,
		EVVIREL_CLASH,
		// The stamp modes' names: a plain placement, the 3D, Sketchfab, organisation and project stamps.
		Manual = NONE, MultiStamp = MULTI_STAMP,
		Stamps3D, Sketchfab, OrgStamp, ProjectStamp,
	}

	/// <summary>
	/// Passed by value into UserFinishedMarkerCreation. A sheetData value makes the issue 2D, an
	/// externalCadData value selects the external CAD path, and otherwise sceneCameraTransform from
	/// the viewer is used. A non-null issueScreenshot adds a markup comment on creation.
	/// </summary>
	public struct IssueCreateData
	{
		public NN<IssueTemplateData> templateDataNN;
		public SnapshotAndPreview issueScreenshot;
		public bool applyIssueView;
		public Vector3? issuePos;
		public issue.TextureInfo? textureBackground;
		public SheetMarkerData? sheetData;
		public SheetCompare.AllData? compareData;
		public List<Markup> markups;
		public vim.Marker.CameraTransform sceneCameraTransform;
		public CreatedByHelper createdByHelper;
		public bool IsAR;
		public vim.SMarker.VisualOperations visual_operations;
		public vim.Marker.SelectionNames selectionNames;
		public vim.Switchback.ToIssue_Request externalCadData;
		public vim.Marker.DefaultSheet DefaultSheet;
	}

	/// <summary>
	/// Resolves the camera, location, snapshot, sheet and binding, then builds the vim.Marker,
	/// applies the template, records statistics and adds it through the API. It then creates the
	/// local component and optionally applies the issue's view. A user cancel during the location
	/// lookup returns before anything is added.
	/// </summary>
	public async Task<(Result, MarkerComponent)> UserFinishedMarkerCreation(CancellationToken cancelToken, IssueCreateData creationData)
	{
		// Extract creation data
		var templateData = creationData.templateDataNN.nn;
		var sceneCameraTransform = creationData.sceneCameraTransform;
		var externalCadData = creationData.externalCadData;
		var textureBackground = creationData.textureBackground;
		var sheetData = creationData.sheetData;
		var markups = creationData.markups;
		var compareData = creationData.compareData;
		var createdByHelper = creationData.createdByHelper;
		var issuePos = creationData.issuePos;
		bool isAR = creationData.IsAR;

		// Prepare the marker data
		string issueName = templateData.title ?? string.Empty;
		string someText = $"Creating issue {issueName}";
		if (logging)
		{
			var markupsCount = markups?.Count ?? 0;
			someText = AddNextLine(someText,
				$"external data: {externalCadData != null}" +
				$" sheetData: {sheetData.HasValue}" +
				$" markups: {markupsCount} ");
		}

		vim.Marker.Bind3d binding = null;
		vim.Marker.CameraTransform markerCamera = null;
		// Camera source precedence: sheet data first, then the external CAD camera, then the
		// current viewer scene. Only the first branch that matches supplies markerCamera.
		var is2dIssue = sheetData.HasValue;
		if (is2dIssue)
		{
			var sdata = sheetData.Value;
			// A 2D issue always gets its binding from the sheet, without raycasts. A 3D camera is
			// attached only when the sheet has mapping data and a 3D camera exists.
			binding = SceneBinding.GetBindFromSheetNoRaycasts(false, sdata.sheetDoc);
			var cam3d = UnityHelpersShared.Camera3d;
			if (sdata.mappingData != null && cam3d != null)
			{
				var sheetmapping = (SheetMarkerMappingData)sdata.mappingData;
				someText = AddNextLine(someText, "Issue createdOnTheSheet and mapsOn3D");
				markerCamera = GetSheet3dPos(cam3d, sheetmapping.position3d, sheetmapping.forward3d);
			}
			else
			{
				someText = AddNextLine(someText, "Issue doesn't have any 3d position");
			}
		}
		else if (externalCadData != null)
		{
			if (externalCadData.Camera != null)
			{
				someText = AddNextLine(someText, "Issue has external CAD camera 3d position");
				markerCamera = new vim.Marker.CameraTransform(true, new vim.MarkerAPI.BindTransform(true), externalCadData.Camera);
				// For example, a ViewToWorldScale of 1.0004 differs from 1 by less than 0.001, so
				// it is recomputed from the view distance when one is found. A scale of 1.5 is
				// kept.
				if (Math.Abs(markerCamera.ViewToWorldScale - 1f) < 0.001f)
				{ //only if ViewToWorldScale undefined (for compatibility some older client) then need to compute scale from frustum

					if (MarkersHelperShared.GetViewDistance(
						markerCamera.Position.ToV3(),
						markerCamera.Forward.ToV3(),
						out var distance))
					{
						markerCamera.SetViewToWorldScale(distance);
					}
				}
			}
			else
			{
				someText = AddNextLine(someText, "Issue external marker doesn't have camera");
			}
		}
		else
		{
			if (SceneBuilder.Instance != null)
			{
				// A missing transform is logged as an error but still recovered by raycasting the
				// current view. A camera is attached only if that recovery succeeds.
				if (sceneCameraTransform == null)
				{
					Debug.LogError("CameraTransform should be provided");
					sceneCameraTransform = MarkersHelperShared.RaycastAndGetVimCameraTransform();
				}

				if (sceneCameraTransform != null)
				{
					someText = AddNextLine(someText, "Issue camera 3d position from current viewer scene");
					markerCamera = sceneCameraTransform;
					if (issuePos != null)
					{
						// An explicit issue position becomes the camera's target, which later
						// drives the location lookup and the camera binding.
						markerCamera.SetTarget(issuePos.Value.ToMrkrV3());
					}
				}
				else
				{
					Debug.LogError("CameraTransform should be provided");
				}
			}
			else
			{
				someText = AddNextLine(someText, "Issue doesn't have any 3d position");
			}
		}

		vim.Marker.Prop markerProp = null;
		// The location lookup needs both a scene and a camera. It uses the camera target when
		// there is one, otherwise the camera position.
		if (SceneBuilder.Instance != null && markerCamera != null)
		{
			var issuePosForLocation = markerCamera.IsExistTarget ? markerCamera.Target.ToV3() : markerCamera.Position.ToV3();
			var (locationResult, markerPropResult) = await MarkersHelperShared.GetIssueLocationIfEnabled(cancelToken, issuePosForLocation);
			if (locationResult.res == Result.UserCancel)
				return (Result.UserCancel, null);
			markerProp = markerPropResult;
		}

		vim.Marker.Snapshot snapshot = null;
		// The background texture becomes a snapshot named "snapshot.jpg" with full and preview
		// streams, tagged with the texture's etype as an int. The logged size uses integer
		// division; for example, 153600 bytes prints as 150 KB.
		if (textureBackground.HasValue)
		{
			var background = textureBackground.Value;
			var sap = new SnapshotAndPreview(background.texture, false, true);
			Debug.Log($"bytes screenshot: {sap.Snapshot.Length / 1024} KB");
			var stream = new MemoryStream(sap.Snapshot);
			var streamPrev = new MemoryStream(sap.Preview);
			snapshot = new Snapshot("snapshot.jpg", stream, streamPrev, (int)textureBackground.Value.etype);
		}


		var viewerSheet = SceneSheet.Instance;

		// Sheet precedence mirrors the camera one. For the external path, only the request's own
		// sheet is used, and the viewer's visible sheet is never consulted.
		vim.Marker.Sheet sheetPass = null;
		if (is2dIssue)
		{
			someText = AddNextLine(someText, "sheetPass from viewer existing Sheet");
			sheetPass = GetSheetPassFor2DMarker(sheetData.Value);
		}
		else if (externalCadData != null)
		{
			if (externalCadData.Sheet != null)
			{
				someText = AddNextLine(someText, "sheetPass from external CAD sheet");
				sheetPass = new vim.Marker.Sheet(true, new vim.MarkerAPI.BindTransform(true), externalCadData.Sheet);
			}
		}
		else if (viewerSheet.IsVisible())
		{
			someText = AddNextLine(someText, "sheetPass from sheet in scene");
			sheetPass = GetSheetPassForSheetPalcedIn3D(viewerSheet);
		}

		// The signed-in account's email is the reporter for viewer-created issues and is also
		// passed to ApplyTemplateDataToVimMarker.
		var name = services.AccountController.UserEmail;

		MarkerComponent result = null;
		vim.Marker markerData;
		int highlightedIssues = 0;

		if (externalCadData != null)
		{
			// Counts the currently selected tree items for the "highlighted" statistic; it is 0
			// without a scene.
			highlightedIssues = SceneBuilder.Instance?.TreeModel.CountSelected ?? 0;

			// Selection names are set in the switchback extraction method - but we shouldn't oblige external cad to give this to us (so lets do this if it wasn't offered)
			// Bind chooses from selection names first, then falls back to the old bind system when no SelectionNames are available (or when they can't be properly decoded)

			if (binding == null)
			{
				// The binding is tried in order: the sheet (2D only), the external switchback
				// link, the current selection, and then a raycast from the marker camera. Each
				// step runs only while binding is still null.
				binding = GetBindFromExternalData(externalCadData);
			}

			if (binding == null)
			{
				binding = GetBindFromCurrentSelection(false);
			}

			if (binding == null)
			{
				binding = GetBindFromVimIssueCamera(false, markerCamera);
			}

			var section_cuts_external = externalCadData.SectionCuts?.Select(sectionCut => new vim.Marker.Plane(sectionCut)).ToList();

			markerData = new vim.Marker(
		new vim.Marker.NewArgs
		{
			GUID = Guid.Parse(externalCadData.Guid),
			title = issueName,
			reporter = externalCadData.Reporter,
			bind3d = binding,
			camera = markerCamera,
			snapshot = snapshot,
			sectioncuts = section_cuts_external,
			sheet = sheetPass,
			markups = markups,
			prop = markerProp,
		});
		}
		else
		{
			var cut_planes = new List<vim.Marker.Plane>();
			// Only 3D issues copy the viewer's current cut planes; 2D issues get an empty list.
			if (!is2dIssue)
				cut_planes.AddRange(MarkersHelperShared.GetCurrentCut_VimPlanes());

			highlightedIssues = SceneBuilder.Instance?.TreeModel.CountSelected ?? 0;

			// Selection names are set in the switchback extraction method - but we shouldn't oblige external cad to give this to us (so lets do this if it wasn't offered)
			// Bind chooses from selection names first, then falls back to the old bind system when no SelectionNames are available (or when they can't be properly decoded)

			if (binding == null)
			{
				binding = GetBindFromCurrentSelection(false);
			}

			if (binding == null)
			{
				binding = GetBindFromVimIssueCamera(false, markerCamera);
			}

			markerData = new vim.Marker(
		new vim.Marker.NewArgs
		{
			title = issueName,
			reporter = name,
			bind3d = binding,
			camera = markerCamera,
			snapshot = snapshot,
			sectioncuts = cut_planes,
			sheet = sheetPass,
			markups = markups,
			prop = markerProp,
		});
		}
		// These fields are copied from the creation data after construction, so null values simply
		// leave the marker without them. The default sheet is set only when one was given.
		markerData.visual_operations = creationData.visual_operations;
		markerData.selectionNames = creationData.selectionNames;
		if (creationData.DefaultSheet != null)
			markerData.default_sheet = creationData.DefaultSheet;

		// A compare sheet is attached only when compare data exists and its revision resolves.
		if (TryCreateVimCompareSheet(compareData, out var comp))
		{
			markerData.compare_sheet = comp;
		}

		// The template is applied after all positional data. A non-empty custom type then also
		// sets the first status of that type's workflow.
		MarkersHelperShared.ApplyTemplateDataToVimMarker(templateData, is2dIssue, name, markerData);

		if (!string.IsNullOrEmpty(templateData.CustomTypeName))
		{
			MarkersHelperShared.SetMarkerCustomTypeAndCustomStatus(markerData,
				templateData.CustomTypeName,
				MarkersHelperShared.SetCustomStatusStrategy.FirstFromWorkflow);
		}

		// Stamp detection reads StampAbbr after the template was applied, so it reflects the
		// template's stamp.
		bool isStamp = !string.IsNullOrEmpty(markerData.StampAbbr);
		someText = AddNextLine(someText, $"createdByHelper: {createdByHelper}");
		someText = AddNextLine(someText, $"IsStamp: {isStamp}");
		DebugLog(someText);

		// Every value is sent as a string. IsTemporaryMove evaluates (IsVisibleTestFit ?? false)
		// first, because ?? binds tighter than the conditional operator.
		Statistics.AddStat(vim.StatActionType.ISSUECreated, new Dictionary<string, string>
		{
			["CreatedFromCAD"] = externalCadData != null ? "true" : "false",
			["CreatedOn2D"] = (sheetPass != null && !sheetPass.Is3d) ? "true" : "false",
			["Has3DCamera"] = (markerCamera != null) ? "true" : "false",
			["HasTexture"] = (snapshot != null) ? "true" : "false",
			["Markups"] = markups?.Count.ToString() ?? "0",
			["SheetIn3D"] = (sheetPass != null && sheetPass.Is3d) ? "true" : "false",
			["highlighted"] = highlightedIssues.ToString(),
			["IsStamp"] = isStamp ? "true" : "false",
			["CreatedFromCopy"] = createdByHelper == CreatedByHelper.COPY ? "true" : "false",
			["CreatedFromRecent"] = createdByHelper == CreatedByHelper.RECENT ? "true" : "false",
			["CreatedFromMultiStamp"] = createdByHelper == CreatedByHelper.MULTI_STAMP ? "true" : "false",
			["IsTemporaryMove"] = SceneBuilder.Instance?.IsVisibleTestFit ?? false ? "true" : "false",
			["IsAR"] = isAR ? "true" : "false",
		});

		// With a screenshot, the marker is added together with a markup comment built from the
		// marker's snapshot filename and markup type. When the marker has no snapshot, these fall
		// back to null and 0.
		if (creationData.issueScreenshot != null)
		{
			var previewSnapshot = MarkersHelperShared.GetSnapshot(markerData);
			string prevFilename = previewSnapshot?.Filename;
			int prevTransfType = previewSnapshot?.sub_markups_type ?? 0;
			var previewMarkupsComment = MarkersHelperShared.CreateMarkupComment(
				creationData.issueScreenshot, markups, prevFilename, prevTransfType);
			vim.Marker.api.Add(markerData, previewMarkupsComment, vim.SMarkerOperation.Src.Regular);
		}
		else
		{
			vim.Marker.api.Add(markerData);
		}
		// The local component is created after the API add. With filter true, it is included in
		// the sheet cache and filtered, and OnMarkersAdded fires before OnMarkerCreatedByUser.
		result = CreateInnerIssue(markerData, filter: true);


		DisableScreenshot.Call();

		OnMarkerCreatedByUser?.Invoke(result);

		// When applyIssueView is set, the camera jumps immediately and only the selection is
		// applied. The returned Result is the view operation's result, not OK.
		if (creationData.applyIssueView)
		{
			var opts = new issue.ApplyIssueView(issue.IssueCameraOptions.IMMEDIATELY, issue.IssueViewOptions.APPLY_ONLY_SELECTION);
			var viewSetData = new issue.SetViewFromMarkerData()
			{
				viewOptions = opts
			};
			var resultInfo = await MarkersHelperShared.SetViewFromMarkerAsync(cancelToken, viewSetData, result);
			return (resultInfo, result);
		}

		return (Result.OK, result);
	}

	/// <summary>
	/// A null transform does nothing. A cancelled location lookup returns before the marker is
	/// touched. The binding comes from the selection, or otherwise from a camera raycast, while
	/// section cuts and sheet are kept.
	/// </summary>
	public async Task UserFinishedUpdate3dPositionFor2DIssue(CancellationToken cancelToken, MarkerComponent issueComponent, vim.Marker.CameraTransform cameraTransform)
	{
		if (cameraTransform == null)
			return;

		var issuePosForLocation = cameraTransform.IsExistTarget ? cameraTransform.Target.ToV3() : cameraTransform.Position.ToV3();
		var (locationResult, markerProp) = await MarkersHelperShared.GetIssueLocationIfEnabled(cancelToken, issuePosForLocation);
		if (locationResult.res == Result.UserCancel)
			return;

		var bind3d = GetBindFromCurrentSelection(false) ?? GetBindFromVimIssueCamera(false, cameraTransform);

		var data = issueComponent.data;
		data.Set(bind3d, cameraTransform, data.Sectioncuts, data.sheet, true, markerProp);

		DisableScreenshot.Call();
		vim.Marker.api.Change(data, vim.SMarkerOperation.Src.Regular); //need to confirm that operation was succeeded

		var viewOptions = new issue.ApplyIssueView(
			issue.IssueCameraOptions.IMMEDIATELY,
			issue.IssueViewOptions.APPLY_ONLY_SELECTION
		);
		var viewSetData = new issue.SetViewFromMarkerData()
		{
			viewOptions = viewOptions
		};
		await MarkersHelperShared.SetViewFromMarkerAsync(cancelToken, viewSetData, issueComponent);
	}

	/// <summary>
	/// The using block disposes the ActionDisposer built from openModeOnFinish on every exit, early
	/// returns included. Without sheet data, binding, camera and sheet are kept, and only pin data,
	/// compare sheet and markup change.
	/// </summary>
	public async Task UserFinished2DMarkerUpdate(CancellationToken cancelToken, MarkerComponent issue, aux.MarkupHelper.IIssuePinUpdateData pinData, SheetMarkerData? sheetData, SheetCompare.AllData? compareDataP, List<Markup> markups, issue.TextureInfo? newIssueBackground, SnapshotAndPreview snapshot, Action openModeOnFinish)
	{
		using (new ActionDisposer(openModeOnFinish))
		{
			var cam3d = UnityHelpersShared.Camera3d;
			if (cam3d == null)
				return;

			var markerData = issue.data;
			vim.Marker.Bind3d binding = null;
			bool changeBinding = false, changeCamera = false, changeSheetPass = false;

			vim.Marker.Sheet sheetPass = null;
			var sceneCameraTransform = (vim.Marker.CameraTransform)null;
			DebugLog("issue 2d update");

			// With sheet data, camera, sheet and binding are all replaced. The camera becomes null
			// when the sheet has no 3D mapping.
			if (sheetData.HasValue)
			{
				var data = sheetData.Value;
				if (data.mappingData != null)
				{
					DebugLog("Issue createdOnTheSheet and mapsOn3D");
					var kpos3d = (SheetMarkerMappingData)data.mappingData;
					sceneCameraTransform = GetSheet3dPos(cam3d, kpos3d.position3d, kpos3d.forward3d);
				}
				else
				{
					DebugLog("Issue doesn't have any 3d position");
				}

				changeCamera = true;
				changeSheetPass = true;
				changeBinding = true;

				sheetPass = GetSheetPassFor2DMarker(data);
				if (binding == null)
				{
					binding = SceneBinding.GetBindFromSheetNoRaycasts(false, data.sheetDoc);
				}

				if (binding == null)
				{
					binding = GetBindFromVimIssueCamera(false, sceneCameraTransform);
				}
			}


			if (pinData != null)
			{
				// Pin data is written into markerData before the compare sheet and the Set call
				// below.
				pinData.ApplyTo(markerData, true);
			}

			vim.Marker.CompareSheet cmp = null;
			if (TryCreateVimCompareSheet(compareDataP, out var comp))
			{
				cmp = comp;
			}
			// Assigned unconditionally, so an update without compare data removes any existing
			// compare sheet.
			markerData.compare_sheet = cmp;

			bool hasNewMarkerPos = false;
			vim.Marker.Prop markerProp = null;
			// A new location is looked up only when a new camera was built. Otherwise the existing
			// prop is kept.
			if (SceneBuilder.Instance != null && sceneCameraTransform != null)
			{
				var issuePosForLocation = sceneCameraTransform.IsExistTarget ? sceneCameraTransform.Target.ToV3() : sceneCameraTransform.Position.ToV3();
				var (locationResult, markerPropResult) = await MarkersHelperShared.GetIssueLocationIfEnabled(cancelToken, issuePosForLocation);
				if (locationResult.res == Result.UserCancel)
					return;
				markerProp = markerPropResult;
				hasNewMarkerPos = true;
			}

			markerData.Set(changeBinding ? binding : markerData.bind3d, changeCamera ? sceneCameraTransform : markerData.Camera, markerData.Sectioncuts, changeSheetPass ? sheetPass : markerData.sheet, true, hasNewMarkerPos ? markerProp : markerData.prop);
			DisableScreenshot.Call();
			MarkersHelperShared.SendMarkup(markerData, markups, newIssueBackground, snapshot);

			vim.Marker.api.Change(markerData, vim.SMarkerOperation.Src.Regular); //need to confirm that operation was succeeded

			var viewOptions = new global::issue.ApplyIssueView(
				global::issue.IssueCameraOptions.IMMEDIATELY,
				global::issue.IssueViewOptions.APPLY_ONLY_SELECTION
			);
			var viewSetData = new global::issue.SetViewFromMarkerData()
			{
				viewOptions = viewOptions
			};
			await MarkersHelperShared.SetViewFromMarkerAsync(cancelToken, viewSetData, issue);
		}
	}

	//dataforcalback: position3d, forward3d, targetOffset, selected, section_cuts, 
	public async Task UserFinished3DMarkerUpdate(CancellationToken cancelToken, MarkerComponent issue, vim.Marker.CameraTransform sceneCameraTransform, Vector3? issuePos, List<Markup> markups, issue.TextureInfo? newIssueBackground, ITextureObject snapshot)
	{
		var cam3d = UnityHelpersShared.Camera3d;
		if (cam3d == null)
			return;

		if(SceneBuilder.Instance?.TreeModel == null)
			return; // assume we are not in a scene then


		var markerData = issue.data;

		// VISUAL OPERATIONS

		var isClash = MarkersHelperShared.IsClash(markerData);

		if(SceneBuilder.Instance?.IsVisibleTestFit ?? false)
		{
			Statistics.AddStat(
				vim.StatActionType.ISSUECreatedTestfitContext,
				"IsClash", isClash.ToString()
			);
		}
		// A clash isolates its elements in the saved visual operations unless clash isolation is
		// set to AS_IS.
		var isolateVisOpClash = isClash && Evvirel.Clashes.ClashSettings.Isolation != Evvirel.Clashes.ClashSettings.Visual.AS_IS; // [MARKER-1674] Don't isolate when isolation is disabled

		var (visualOperations, visualOperationsResult) = await MarkersHelperShared.GetCurrentVisualOperationsForIssueSave(cancelToken, false, ralveto.Project.Props5.EntityID.Empty, isolateVisOpClash);
		if (!visualOperationsResult.IsOk)
			return;                       // error or user cancel

		
		markerData.visual_operations = visualOperations;

		// SELECTION NAMES

		using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelToken))
		{
		var (selectionNames, selectionNamesResult) = await MarkersHelperShared.GetCurrentSelectionNamesForIssueSave(treeModelCancelToken);
		// Any result other than OK, including a cancel, ends the update without calling
		// api.Change.
		if (selectionNamesResult != SceneBuilder.TreeModelResult.OK)
			return;
		markerData.selectionNames = selectionNames;


		vim.Marker.Bind3d binding = null;
		bool changeCamera = false, changeSheetPass = false, changeCutSections = false;

		var markerCamera = markerData.Camera;

		DebugLog("issue 3D update");
		// A new issue position wins. Otherwise the previous target is kept on the new camera. The
		// camera itself is always replaced, even when sceneCameraTransform is null.
		if (sceneCameraTransform != null)
		{
			if (issuePos != null)
			{
				//new camera transform
				sceneCameraTransform.SetTarget(issuePos.Value.ToMrkrV3());
			}
			else if (markerCamera != null && markerCamera.IsExistTarget)
			{
				//old camera transform with same target
				sceneCameraTransform.SetTarget(markerCamera.Target);
			}
		}
		changeCamera = true;

		vim.Marker.Sheet sheetPass = null;
		var viewerSheet = SceneSheet.Instance;
		// The sheet is taken only from a sheet visible in the viewer; otherwise null is applied
		// whenever the sheet is updated.
		if (viewerSheet.IsVisible())
		{
			DebugLog("sheetPass from sheet in scene");
			sheetPass = GetSheetPassForSheetPalcedIn3D(viewerSheet);
		}

		DebugLog("markerData from local props");
		var cut_planes = MarkersHelperShared.GetCurrentCut_VimPlanes();
		// A clash keeps its section cuts and sheet unless the new cut set has exactly 6 planes.
		// For example, 6 planes updates both, while 4 keeps the old ones.
		if (isClash && cut_planes.Count != 6)
		{
			//warrning can't change clash to box sectioncut type
			DebugLog("don't change clash box to other type");
		}
		else
		{
			changeSheetPass = true;
			changeCutSections = true;
		}

		// Both bind helpers return null for clashes, so a clash is given a null binding in the Set
		// call below.
		if (binding == null)
		{
			binding = GetBindFromCurrentSelection(MarkersHelperShared.IsClash(markerData));
		}

		if (binding == null)
		{
			binding = GetBindFromVimIssueCamera(MarkersHelperShared.IsClash(markerData), sceneCameraTransform);
		}

		bool hasNewMarkerPos = false;
		vim.Marker.Prop markerProp = null;
		// The location tag is recomputed only when the issue allows changing it and there is a
		// scene and a camera.
		if (MarkersHelperShared.CanChangeLocationTagOnIssue(issue.data) && SceneBuilder.Instance != null && sceneCameraTransform != null)
		{
			var issuePosForLocation = sceneCameraTransform.IsExistTarget ? sceneCameraTransform.Target.ToV3() : sceneCameraTransform.Position.ToV3();
			var (locationResult, markerPropResult) = await MarkersHelperShared.GetIssueLocationIfEnabled(cancelToken, issuePosForLocation);
			if (locationResult.res == Result.UserCancel)
				return;
			markerProp = markerPropResult;
			hasNewMarkerPos = true;
		}

		markerData.Set(binding, changeCamera ? sceneCameraTransform : markerCamera, changeCutSections ? cut_planes : markerData.Sectioncuts, changeSheetPass ? sheetPass : markerData.sheet, true, hasNewMarkerPos ? markerProp : markerData.prop);
		var snapshot2 = new SnapshotAndPreview(snapshot);
		MarkersHelperShared.SendMarkup(markerData, markups, newIssueBackground, snapshot2);

		vim.Marker.api.Change(markerData, vim.SMarkerOperation.Src.Regular); //need to confirm that operation was succeeded
		DisableScreenshot.Call();

		var viewOptions = new global::issue.ApplyIssueView(
			global::issue.IssueCameraOptions.IMMEDIATELY,
			global::issue.IssueViewOptions.APPLY_ONLY_SELECTION
		);
		var viewSetData = new global::issue.SetViewFromMarkerData()
		{
			viewOptions = viewOptions
		};
		await MarkersHelperShared.SetViewFromMarkerAsync(cancelToken, viewSetData, issue);

		}
	}

	/// <summary>
	/// Clones the selected data's camera as a perspective camera aimed at the new position and
	/// rebinds by raycast, keeping the old binding when that finds nothing. Only issue.data is
	/// updated, with a null prop; api.Change is not called here.
	/// </summary>
	public void UserChangedIssuePosition(MarkerComponent issue, Vector3 newIssuePos)
	{
		vim.Marker.Bind3d bind3d = null;
		var markerData = issue.data;
		var vimCameraOriginal = issue.selectedData.Camera;
		var camera = new vim.Marker.CameraTransform(
			vim.Marker.CameraTransform.CameraType.Perspective,
			vimCameraOriginal.Position,
			vimCameraOriginal.Forward,
			vimCameraOriginal.Up,
			vimCameraOriginal.Fov,
			vimCameraOriginal.ViewToWorldScale
		);
		camera.SetTarget(newIssuePos.ToMrkrV3());

		if (bind3d == null)
		{
			bind3d = GetBindFromVimIssueCamera(hasClash: MarkersHelperShared.IsClash(markerData), camera);
		}

		markerData.Set(bind3d ?? markerData.bind3d, camera, markerData.Sectioncuts, markerData.sheet, true, null);
	}

	/// <summary>
	/// Describes a sheet placed in 3D. View centre, scale and marker position are zero, the
	/// container's world position is used, the flag after it is true, and aspect is width over
	/// height. For example, a 841×594 sheet gives about 1.416.
	/// </summary>
	private static vim.Marker.Sheet GetSheetPassForSheetPalcedIn3D(SceneSheet sheet3d)
	{
		var isOnSheet = true;

		var ssheetData = sheet3d.currentSSheet;
		var size = SheetsHelper.GetSheetSize(ssheetData);

		var markerSheet = new vim.Marker.Sheet(
			ssheetData.name, ssheetData.number, ssheetData.id, ssheetData.guid, //name, number, id, guid,
			Vector2.zero.ToMrkrV2(), 0f, Vector2.zero.ToMrkrV2(),
			sheet3d.sheetPort.Id, // port id - not used when Is3d
			position3d: sheet3d.GetSheetContainer().position.ToMrkrV3(),
			isOnSheet, size.x / size.y,
			// port by UUID
			sheet3d.currentSheetDoc.UUID
			);
		return markerSheet;
	}

	/// <summary>
	/// Returns null for clashes or an empty selection. Otherwise it prefers the lowest head with
	/// the most selected children, and then the first head that is itself selected.
	/// </summary>
	private static vim.Marker.Bind3d GetBindFromCurrentSelection(bool hasClash)
	{
		if (!hasClash) //can't add bind according to current selection because clash
		{
			var sb = SceneBuilder.Instance;
			var treeModel = sb?.TreeModel;
			if (treeModel != null && treeModel.CountSelected > 0)
			{
				var lowestHeads = HelperV5.GetAllLowestHeads();
				ralveto.Project.Props5.EntityID? lowestHeadMostSelected = null;
				int indexLowestMostSelected = int.MinValue;
				foreach (var head in lowestHeads)
				{
					int selectedCount = treeModel.GetAllSelectedChildrenCount(head);
					// Strict greater-than keeps the first head on ties, and heads with no selected
					// children are never picked. For example, counts A=3, B=5, C=5 choose B.
					if (selectedCount > 0 && selectedCount > indexLowestMostSelected)
					{
						indexLowestMostSelected = selectedCount;
						lowestHeadMostSelected = head;
					}
				}
				if (lowestHeadMostSelected != null)
				{
					return SceneBinding.CreateBind(lowestHeadMostSelected.Value);
				}

				//local sheet, local selection and camera
				var selectedHeadGuids = HelperV5.GetAllHeads();
				foreach (var head in selectedHeadGuids)
				{
					if (treeModel.GetIsSelected(head))
					{
						return SceneBinding.CreateBind(head);
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns null without a switchback link, without a tree model, or when restoring the link's
	/// storage yields no heads. Otherwise it binds the last entry of the first head's path.
	/// Enumerable.Last throws if that path is empty.
	/// </summary>
	private static vim.Marker.Bind3d GetBindFromExternalData(vim.Switchback.ToIssue_Request externalCadData)
	{
		// External CAD should always define a selection name, but if they didnt then we'll just try to simply read one and hope for the best
		if (externalCadData.SwitchbackLink != null)
		{

			var storage = externalCadData.SwitchbackLink.LIIL;

			var treeModel = SceneBuilder.Instance?.TreeModel;
			if (treeModel == null)
			{
				return null; // assume we are not in a scene then
			}

			var headGuids = new List<ralveto.Project.Props5.EntityID>();
			treeModel.Restore(storage, headGuids);

			if (headGuids.Count == 0)
			{
				return null;
			}

			var head = headGuids[0];

			var bindChain = treeModel.GetPath(head);

			return SceneBinding.CreateBind(bindChain.Last());
		}

		return null;
	}

	/// <summary>
	/// Returns null for clashes, with no loaded scene, or with no camera. Otherwise it raycasts
	/// from the camera position along its forward vector, toward the target or the position, and
	/// may still return null.
	/// </summary>
	private static vim.Marker.Bind3d GetBindFromVimIssueCamera(bool hasClash, vim.Marker.CameraTransform cameraTransform)
	{
		if (!hasClash) //can't add bind according to camera because clash
		{
			if (SceneLoader.IsLoaded && cameraTransform != null)
			{
				var ib = new SceneBinding(cameraTransform.IsExistTarget ? cameraTransform.Target.ToV3() : cameraTransform.Position.ToV3(), 
										  cameraTransform.Position.ToV3(), 
										  cameraTransform.Forward.ToV3());
				var bind = ib.GetBind();
				if (bind != null)
					DebugLog($"bind found by camera: {bind.SceneId}");
				return bind;

			}
		}
		return null;
	}

	/// <summary>
	/// Returns false for missing compare data or an unresolved revision. Otherwise it converts the
	/// viewer's highlight settings and offset points into the vim compare sheet.
	/// </summary>
	private static bool TryCreateVimCompareSheet(SheetCompare.AllData? compareData, out vim.Marker.CompareSheet compareSheet)
	{
		if (!(compareData is SheetCompare.AllData compareSheetData))
		{
			compareSheet = null;
			return false;
		}

		vim.Marker.SheetRevision compareSheetSSheet = SheetsHelper.GetRevisionVimData(compareSheetData.sheetRevision);
		if (compareSheetSSheet == null)
		{
			compareSheet = null;
			return false;
		}

		MarkersHelperShared.ConvertCompareDataViewerToVim(
			compareSheetData.viewProps.modeSettings,
			out var highlightColor,
			out var highlightColorBlend
		);

		var sheetOffsetPoints = compareSheetData.viewProps.offsetPoints;
		var vimOffsetPoints = sheetOffsetPoints.ToMrkrV2();
		compareSheet = new vim.Marker.CompareSheet(compareSheetSSheet, highlightColor, highlightColorBlend, vimOffsetPoints);
		return true;
	}

	private static vim.Marker.Sheet GetSheetPassFor2DMarker(SheetMarkerData sheetData)
	{
		var sheetDoc = sheetData.sheetDoc;
		var ssheetData = sheetDoc.sheet;
		// The port id comes from the mapping data, or is an empty string when the sheet is not
		// mapped to 3D.
		string portId = sheetData.mappingData != null ? ((SheetMarkerMappingData)sheetData.mappingData).portId : "";

		if (ssheetData != null)
		{
			DebugLog("has SSheet");
			// Aspect stays 0 when the sheet has no outline; otherwise it is width over height.
			float aspectRatioForPdfs = 0;
			if (ssheetData.outline != null)
			{
				var size = SheetsHelper.GetSheetSize(ssheetData);
				aspectRatioForPdfs = size.x / size.y;
			}
			
			return CreateVimMarkerSheet(
				ssheetData.name, ssheetData.number, ssheetData.id, ssheetData.guid,// name, number, id, guid,
				viewCenter: sheetData.viewCenter, // panzoom
				viewScale: sheetData.viewZoom,
				viewMarker: sheetData.markerPosSheet,
				portId: portId, // port id - not used when Is3d
				position3d: default,
				is3d: false,
				aspect: aspectRatioForPdfs,
				UUID: sheetDoc.UUID,
				revision: sheetData.sheetRevision
			);
		}
		else
		{ // OLD CODE (sheetData.sheetDoc data is with quad edges - so we dont have ssheet to take the port from)
			DebugLog("no SSheet");
			// Sheets without SSheet data get fixed values for number and id, a null guid and
			// aspect 1, keeping only the document name, view state and UUID.
			return CreateVimMarkerSheet(
				sheetDoc.Name(), "TODO number", 0, null, // name, number, id, guid,
				viewCenter: sheetData.viewCenter, // panzoom
				viewScale: sheetData.viewZoom,
				viewMarker: sheetData.markerPosSheet,
				portId: portId, // port id - not used when Is3d
				position3d: default,
				is3d: false,
				aspect: 1,
				UUID: sheetDoc.UUID,
				revision: sheetData.sheetRevision
			);
		}
	}

	private static vim.Marker.Sheet CreateVimMarkerSheet(
		string name, string number, int id, string guid,
		Vector2 viewCenter, // panzoom
		float viewScale,
		Vector2 viewMarker,
		string portId, // port id - not used when Is3d
		Vector3 position3d,
		bool is3d,
		float aspect,
		string UUID,
		vim.Marker.SheetRevision revision
		)
	{
		// With a revision, the sheet is built from the revision and UUID is not passed. Without
		// one, UUID is passed as the final argument.
		if (revision != null)
		{
			return new vim.Marker.Sheet(
					name, number, id, guid,
					viewCenter.ToMrkrV2(),
					viewScale,
					viewMarker: viewMarker.ToMrkrV2(),
					portId: portId, // port id - not used when Is3d
					position3d: position3d.ToMrkrV3(),
					is3d: is3d,
					aspect: aspect, // aspect
					revision: revision
				);
		}
		else
		{
			string uuid2 = UUID;
			return new vim.Marker.Sheet(
					name, number, id, guid, //name, number, id, guid,
					viewCenter: viewCenter.ToMrkrV2(), // panzoom
					viewScale: viewScale,
					viewMarker: viewMarker.ToMrkrV2(),
					portId: portId, // port id - not used when Is3d
					position3d: position3d.ToMrkrV3(),
					is3d: is3d,
					aspect: aspect, // aspect
					uuid2);
		}
	}

	/// <summary>
	/// The component is added to issues before AddMarkersInternal, so OnMarkersAdded listeners
	/// already find it there.
	/// </summary>
	public MarkerComponent CreateInnerIssue(vim.Marker markerData, bool filter)
	{
		var newIssue = CreateMarkerByData(markerData, false);
		issues.Add(newIssue);
		AddMarkersInternal(new List<MarkerComponent> { newIssue }, filter);
		return newIssue;
	}

	/// <summary>
	/// Deletes through the API first and then removes the components locally.
	/// API_HandleMarkerDeleted uses the same local path for deletions reported by the API.
	/// </summary>
	public void DeleteMarkers(List<MarkerComponent> components)
	{
		var markerDatas = new List<vim.Marker>(components.Count);
		foreach (var issue in components)
		{
			markerDatas.Add(issue.data);
		}
		vim.Marker.api.Delete(markerDatas);
		DeleteMarkersLocaly(components);
	}

	/// <summary>
	/// Removing a component that is not in issues is a no-op. Its game object and cache entry are
	/// still cleared. The sheet cache update, the event and the notification refresh run once for
	/// the whole batch.
	/// </summary>
	private void DeleteMarkersLocaly(List<MarkerComponent> components) {
		foreach (var issue in components)
		{
			issues.Remove(issue);
			issue.DestroyGameObject();
			MarkersHelperShared.marker2bestPosCache.Remove(issue.data.GUID);
		}

		DisableScreenshot.Call();
		issueSheetCache.RemoveMarkersFromSheetsCache(components);
		OnMarkersDeleted?.Invoke(components);

		RefreshNotifications();
	}

	public bool MarkerExists(MarkerComponent component)
	{
		// A null component returns false without searching the list.
		if (component == null)
			return false;

		return issues.Contains(component);
	}

	public bool IsMarkersEnabled()
	{
		return openMarkersResult.res == Result.OK;
	}

	public bool IsMarkersEnabledForView()
	{
		// Viewing is also allowed when the startup settings mark the binary as consolidated, even
		// if markers are not enabled.
		return IsMarkersEnabled() || config.StartupSettings.IsBinaryConsolidated;
	}

	public void ShowMarkersLockedMessage()
	{
		ShowMarkersLockedMessage(markers: true);
	}

	public void ShowAttachmentsLockedMessage()
	{
		ShowMarkersLockedMessage(markers: false);
	}

	/// <summary>
	/// Only NOT_LOGGED_OR_DEMO, where the wording depends on markers, and MARKERS_FEATURE_LOCKED
	/// show a warning. Any other result shows nothing.
	/// </summary>
	private void ShowMarkersLockedMessage(bool markers)
	{
		if (openMarkersResult.res == Result.NOT_LOGGED_OR_DEMO)
		{
			if (markers)
				Trace.Warning(UserText.issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
			else
				Trace.Warning(UserText.attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
		}
		else if (openMarkersResult.res == Result.MARKERS_FEATURE_LOCKED)
		{
			Trace.Warning(UserText.issuesAreLockedByAnotherProgram);
		}
	}

	public void ReadComments(MarkerComponent markerComp)
	{
		// The unread state is captured before the API call. The event and the notification refresh
		// happen only if something was unread.
		var hadUnreadNotification = markerComp.data.UnreadComments > 0;
		vim.Marker.api.ReadedComments(markerComp.data);
		if (hadUnreadNotification)
		{
			OnCommentsReaded?.Invoke(markerComp);
			RefreshNotifications();
		}
	}

	public void ReadMarker(MarkerComponent markerComp)
	{
		var hadUnreadNotification = markerComp.data.Unread;
		vim.Marker.api.Readed(markerComp.data);
		if (hadUnreadNotification)
		{
			OnMarkerReaded?.Invoke(markerComp);
			RefreshNotifications();
		}
	}

	/// <summary>
	/// Each value is one slot in forceDisableIssueBubbles, and its position in the enum is the slot
	/// index.
	/// </summary>
	private enum ForceDisableIssueBubblesReason
	{
		Screenshot,
		IssuePositioning,
		HomeViewpointScreenshot,
		AR,
	}

	public void ToggleMarkersForScreenShot(bool isScreenshot)
	{
		ToggleForceDisableIssueBubblesFlag(ForceDisableIssueBubblesReason.Screenshot, isScreenshot);
	}

	public void ToggleMarkersForIssuePosition(bool isPositioning)
	{
		ToggleForceDisableIssueBubblesFlag(ForceDisableIssueBubblesReason.IssuePositioning, isPositioning);
	}

	public void ToggleMarkersForHomeViewpointScreenShot(bool isScreenshot)
	{
		ToggleForceDisableIssueBubblesFlag(ForceDisableIssueBubblesReason.HomeViewpointScreenshot, isScreenshot);
	}

	public void ToggleMarkersForAR(bool isARModePreventIssueBubbles)
	{
		ToggleForceDisableIssueBubblesFlag(ForceDisableIssueBubblesReason.AR, isARModePreventIssueBubbles);
	}

	private void ToggleForceDisableIssueBubblesFlag(ForceDisableIssueBubblesReason reason, bool flagValue)
	{
		var flagIndex = EnumUtil.IndexOf(reason);
		forceDisableIssueBubbles.Set(flagIndex, flagValue);
	}

	public void SetIssueReplacementView(MarkerComponent issue, vim.Marker data, vim.Marker.Comment cmnt, vim.Marker.Field changes)
	{
		// After swapping in the replacement data, the sheet cache entry and the cached best look
		// position are refreshed. Listeners are notified only for a non-None change, with both
		// IssueChange flags set to true.
		issue.SetReplacementData(data, cmnt);
		issueSheetCache.RefreshMarkerCache(issue);
		MarkersHelperShared.marker2bestPosCache.Remove(issue.data.GUID);
		if (changes != vim.Marker.Field.None && OnMarkersChanged != null)
		{
			var changedIssues = new List<IssueChange> { new IssueChange(issue, changes,
				true, true) };
			OnMarkersChanged(changedIssues, allIssuesPositionChanged: false);
		}
	}

	/// <summary>
	/// The counter goes up once per request and down once, at 100 percent or on the first non-OK
	/// result. For example, progress 30, 70, 100 decrements only at 100, and a failure at 50
	/// decrements immediately.
	/// </summary>
	public void SyncComments(vim.Marker marker, Action onFinish)
	{
		tasksCounter.IncreaseTasks();
		void onFinishImpl(ResultInfo result, int progress, vim.Marker mrk)
		{
			if (progress == 100 || result.res != Result.OK)
			{
				tasksCounter.DecreaseTasks();
				onFinish?.Invoke();
			}
		}

		vim.Marker.api.SyncComments(marker, onFinishImpl);
	}

	// api handlers
	private void API_HandleMarkersAdded(List<vim.Marker> datas)
	{
		var newComponents = new List<MarkerComponent>();
		var existedComponents = new List<MarkerComponent>();
		foreach (var data in datas)
		{
			var component = FindIssue(data.GUID);
			if (component == null)
			{
				var newComponent = CreateMarkerByData(data, false);
				issues.Add(newComponent);
				newComponents.Add(newComponent);
			}
			else
			{
				existedComponents.Add(component);
			}
		}

		if (newComponents.Any())
			AddMarkersInternal(newComponents, filter: true);

		foreach (var issue in existedComponents)
		{
			CallMarkerChange(issue);
		}

		RefreshNotifications();
	}

	private void CallMarkerChange(MarkerComponent issue)
	{
		if (OnMarkersChanged != null)
		{
			// A plain IssueChange is sent for a marker that was re-added but already existed
			// locally.
			var changedIssues = new List<IssueChange> { new IssueChange(issue) };
			OnMarkersChanged(changedIssues, allIssuesPositionChanged: false);
		}
	}

	void API_OnMarkersSynced()
	{
		// After a sync, notifications are recounted before listeners hear OnMarkersSynced.
		RefreshNotifications();

		DisableScreenshot.Call();
		OnMarkersSynced?.Invoke();
	}

	void API_OnPermissionsChanged()
	{
		OnPermissionsChanged?.Invoke();
	}

	void HandleSceneLoaded()
	{
		// note: incase we were waiting for scene to be ready to create issues
		HandleAndNotifyAllIssuesPositionChanged();

		foreach (var issue in issues)
		{
			issue.CreateGameObject();
		}
	}

	void HandleSceneClosed()
	{
		if (!ApplicationQuitter.IsQuitting)
		{
			//rebind position markers for scripted loading even if scene wasn't destroyed but projectopened emited - maybe I should refresh only open sheet pinned markers instead of all
			HandleAndNotifyAllIssuesPositionChanged();
		}
	}

	void HandleSceneLinksMoved()
	{
		HandleAndNotifyAllIssuesPositionChanged();
	}

	/// <summary>
	/// Clears both caches, refreshes every issue's position, and then raises a single event with an
	/// empty list and allIssuesPositionChanged set to true.
	/// </summary>
	void HandleAndNotifyAllIssuesPositionChanged()
	{
		issueSheetCache.Clear();
		MarkersHelperShared.marker2bestPosCache.Clear();
		for (int i = 0; i < issues.Count; i++)
		{
			issues[i].RefreshIssuePosition();
		}
		OnMarkersChanged?.Invoke(new List<IssueChange>(), allIssuesPositionChanged: true);
	}

	void API_HandleMarkerDeleted(vim.Marker data)
	{
		// GUIDs without a local component are ignored.
		var issue = FindIssue(data.GUID);
		if (issue != null)
			DeleteMarkersLocaly(new List<MarkerComponent> { issue });
	}

	void API_HandleAddedComments(vim.Marker marker)
	{
		HandleMarkerAddedComments(marker);
	}

	void API_HandleCurrentAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments)
	{
		HandleCurrentMarkerAddedComments(marker, comments);
	}

	void API_HandleMarkerChanged(vim.Marker data, vim.Marker.Field changed)
	{
		var changes = new vim.MarkerAPI.MarkerChanged
		{
			filds = changed,
			marker = data
		};
		// Wraps the single API change into the batch handler's list form.
		HandleMarkersChanged(new List<vim.MarkerAPI.MarkerChanged> { changes });
	}

	public MarkerComponent FindIssue(Guid guid)
	{
		// Linear search on GUID returning the first match, or null when no component has it.
		return issues.Find(m => m.data.GUID == guid);
	}

	void HandleMarkersChanged(List<vim.MarkerAPI.MarkerChanged> changes)
	{
		var changedIssues = new List<IssueChange>();
		for (int i = 0; i < changes.Count; ++i)
		{
			var issueData = changes[i].marker;
			var what = changes[i].filds;
			var issueComponent = FindIssue(issueData.GUID);
			if (issueComponent != null)
			{
				// Position counts as changed when the binding or section cuts changed, or when the
				// sheet changed on a clash. For example, a Sheet-only change refreshes the
				// position of a clash, but only the colour and filter of a regular issue.
				bool change2dorsectioncut = (what & vim.Marker.Field.Sheet) != 0;
				bool changeBinding = (what & vim.Marker.Field.Bind3d) != 0;
				bool changeSectionCuts = (what & vim.Marker.Field.Sectioncuts) != 0;
				bool isPositionChanged = changeBinding || changeSectionCuts
									  || ((MarkersHelperShared.IsClash(issueData)) && change2dorsectioncut);
				issueComponent.SetStatusColor(issueData);
				if (isPositionChanged)
				{
					issueComponent.RefreshIssuePosition();
					issueSheetCache.RefreshMarkerCache(issueComponent);
					MarkersHelperShared.marker2bestPosCache.Remove(issueComponent.data.GUID);
				}

				// The filter state before and after is compared, so listeners learn whether this
				// change moved the issue in or out of the filtered set.
				bool wasPassedFilter = issueComponent.IsPassedFilter.Value;
				Filter(issueComponent);

				var change = new IssueChange(issueComponent, what, isPositionChanged, wasChangedPassFilter: issueComponent.IsPassedFilter.Value != wasPassedFilter);
				changedIssues.Add(change);
			}
		}
		// Only changes to known components are collected. The event and the notification refresh
		// fire only when at least one was found.
		if (changedIssues.Any())
		{
			OnMarkersChanged?.Invoke(changedIssues, allIssuesPositionChanged: false);
			RefreshNotifications();
		}
	}

	void HandleFiltersChanged()
	{
		var changedIssues = new List<IssueChange>();
		foreach (var issue in issues)
		{
			bool wasPassedFilter = issue.IsPassedFilter.Value;
			Filter(issue);
			// Only issues whose filter result flipped are reported, with no changed fields and no
			// position change.
			if (issue.IsPassedFilter.Value != wasPassedFilter)
			{
				var change = new IssueChange(issue, 0, false, wasChangedPassFilter: true);
				changedIssues.Add(change);
			}
		}
		if (changedIssues.Any())
		{
			OnMarkersChanged?.Invoke(changedIssues, allIssuesPositionChanged: false);
			RefreshNotifications();
		}
	}

	private void Filter(MarkerComponent component)
	{
		// Stores the filtering host's verdict, which CountIssuesPassedFilter and the change
		// handlers read.
		component.IsPassedFilter.Value = LSingleton<IssueFilteringHost>.Instance.MatchFilter(component);
	}

	void HandleCurrentMarkerAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments)
	{
		var issue = FindIssue(marker.GUID);
		// Both comment handlers skip unknown markers, and they also skip the notification refresh
		// when their event has no subscribers.
		if (issue != null && OnCurrentMarkerCommentsAdded != null)
		{
			OnCurrentMarkerCommentsAdded(issue, comments);
			RefreshNotifications();
		}
	}

	void HandleMarkerAddedComments(vim.Marker marker)
	{
		var issue = FindIssue(marker.GUID);
		if (issue != null && OnMarkerCommentsAdded != null)
		{
			OnMarkerCommentsAdded(issue);
			RefreshNotifications();
		}
	}

	void Api_OnProjectBeforeClose()
	{
		// Game objects are destroyed before issues is cleared, because once the list is empty this
		// class holds no other reference to them.
		foreach (var issue in issues)
		{
			issue.DestroyGameObject();
		}
		DisableScreenshot.Call();
		issues.Clear();
		UnloadStamps();
		OnMarkersClosedWhenProjectClosed?.Invoke();
	}

	void RefreshNotifications()
	{
		// Counts issues with notifications and raises the event only when the count changed. The
		// count is stored every time.
		var notes = ListUtil.Count(issues, m => m.HasNotifications);
		if (lastNotificationsCount != notes)
		{
			OnNotifiactionsChanged?.Invoke(notes);
		}
		lastNotificationsCount = notes;
	}
	// project events

	void OnBeforeProjectClosed(ralveto.Project project, bool onApplicatioQuit)
	{
		// The API is always told the project is closing. The clash operation cache and the
		// notification count are reset only when the application is not quitting.
		vim.Marker.api.BeforeCloseProject();
		if (!onApplicatioQuit)
		{
			//local cache
			SingletonShared<IClashOperation>.Instance.Clear();
			RefreshNotifications();
		}
	}
}
