/*
 * Keeps one 2D pin view per issue id on a plan image and regroups those views using results from a
 * background clusterization. Refresh drops ids missing from the new list, gives each new id its
 * own single-issue cluster, then starts a clusterization run tagged with a new process id; zoom
 * and radius changes start runs too. Result batches arrive in Clusterization_OnClustersFound,
 * which ignores stale process ids and builds merged clusters in Reassemble. id2cluster maps every
 * issue id to its cluster, so several ids can share one cluster object. Selection follows the
 * selected issue's id across rebuilds and drives a pulse coroutine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

using static IssueSheetCache;
using markup.create;

public class IssueClustersView2D : MonoBehaviour
{
	/// <summary>
	/// With small pins the search radius is 40% of the platform radius; a radius of 50 gives 20.
	/// </summary>
	private const float SMALL_PIN_CLUSTER_RADIUS_RATIO = 0.4f;

	/// <summary>
	/// The empty default handlers let Invoke run when nobody has subscribed.
	/// </summary>
	public event Action<IssueCluster, Vector2> OnClusterClicked = (a, b) => { };
	public event Action<IssueCluster, Vector2> OnClusterDoubleClicked = (a, b) => { };

	[SerializeField] private Transform regularParent;
	[SerializeField] private Transform parentForSelected;
	[SerializeField] private Issue2D markerPrefab;
	[SerializeField] private Stamp2D stampPrefab;
	[SerializeField] private Cluster2D clusterPrefab;
	[SerializeField] private Cluster2D clusterSmallPrefab;
	[SerializeField] private SmallPin2D smallPinPrefab;

	private Rect currentImgRect;

	private IClusterRadiusLogic clusterRadiusLogic;
	private IssuesClasterization2D clusterization;
	private bool isIssuedIDsVisible;
	private bool smallPins;

	private bool hasSelectedIssue = false;
	private IssueCluster selectedCluster;
	private IssueInfo currentSelectedIssue;

	/// <summary>
	/// Several ids can point at the same cluster, so iterating Values can visit one cluster more
	/// than once; code that needs each cluster only once dedupes through the cluster's flag field.
	/// </summary>
	private Dictionary<IssueClashId, IssueCluster> id2cluster = new Dictionary<IssueClashId, IssueCluster>();

	//Clusterization Flags
	private int currentProccessId = 0;
	/// <summary>
	/// Holds the list last passed to Refresh and is reused when the cluster radius changes.
	/// </summary>
	private List<MarkerCreateData> currentRawData = new List<MarkerCreateData>();
	/// <summary>
	/// Set by Refresh so that only the first result batch after it relocates pooled instances.
	/// </summary>
	private bool firstClusterInfoAfterRefresh = false;

	private Coroutine scaleRoutine;

	/// <summary>
	/// Must run before Refresh, zoom handling or selection, because those use clusterization and
	/// clusterRadiusLogic. The small cluster and small pin pools are created only when their
	/// prefabs are assigned.
	/// </summary>
	public void Init()
	{
		clusterization = new IssuesClasterization2D();
		clusterization.SetClusterisationMode(IssuesClasterization2D.Mode.Cluster);

		clusterRadiusLogic = SingletonShared<IPlatformSpecific>.Instance.GetIssueClusterRadiusLogic();

		Subscribe();

		ObjectPool.CreatePool(markerPrefab.gameObject, 1);
		ObjectPool.CreatePool(stampPrefab.gameObject, 1);
		ObjectPool.CreatePool(clusterPrefab.gameObject, 1);

		if (clusterSmallPrefab != null)
			ObjectPool.CreatePool(clusterSmallPrefab.gameObject, 1);
		if (smallPinPrefab != null)
			ObjectPool.CreatePool(smallPinPrefab.gameObject, 1);
	}

	public void ReactivateSelectedClusterAnimation()
    {
		selectedCluster?.RefreshAppearance();
	}

	void Subscribe()
	{
		clusterization.OnClustersFound += Clusterization_OnClustersFound;
		clusterRadiusLogic.OnRadiusChanged += HandleClusterRadiusChanged;
	}

	/// <summary>
	/// Only clusters holding exactly one issue are checked. A change for that marker's GUID with
	/// fields == 0 makes the bubble fully refresh its id.
	/// </summary>
	public void MarkersChangeHandler(List<IssueChange> changes)
	{
		var values = id2cluster.Values.ToList();
		foreach (var cluster in values)
		{
			if (cluster.issueClusterInfo.issuesInfo.Count == 1)
			{
				var markerData = cluster.issueClusterInfo.issuesInfo[0].marker.data;
				var change = changes.Find((ch) => ch.issue.data.GUID == markerData.GUID);
				if (change != null && change.fields == 0)
				{
					cluster.FullRefreshIdOnCurrentBubble();
				}
			}
		}
	}

	public void SetIsAllIssuesIDVisible(bool value)
	{
		isIssuedIDsVisible = value;

		var values = id2cluster.Values.ToList();
		foreach (var cluster in values)
			cluster.SetIsIssueIdVisible(value);
	}

	/// <summary>
	/// delayClusterisationResults is passed through to the worker, which then holds back all
	/// results and sends them in one batch.
	/// </summary>
	public void Refresh(List<MarkerCreateData> refreshList, Rect imgRect, bool delayClusterisationResults)
	{
		firstClusterInfoAfterRefresh = true;
		currentRawData = refreshList;
		currentImgRect = imgRect;

		int clustersReleasedByRemovedIdsCount = 0;
		int clustersUpdatedAfterConnect = 0;

		//Delete old ids
		List<IssueCluster> closterCluster = new List<IssueCluster>();
		// The keys are copied because DeleteIdFromCluster removes entries from the dictionary
		// while this loop runs.
		var idswasBefore = id2cluster.Keys.ToList();
		foreach (var id in idswasBefore)
		{
			bool refreshListHasThisIssue = refreshList.Exists(info => info.GetId() == id);
			if (!refreshListHasThisIssue)
			{
				var cluster = DeleteIdFromCluster(id);
				if (cluster != null)
				{
					closterCluster.Add(cluster);
				}
			}
		}
		// A cluster that loses several ids is added several times. The flags make each one refresh
		// once, so the counter counts distinct clusters.
		closterCluster.ForEach(cl => cl.flag = true);
		for (int i = 0; i < closterCluster.Count; i++)
		{
			var updatedCluster = closterCluster[i];
			if (updatedCluster.flag)
			{
				updatedCluster.flag = false;
				clustersReleasedByRemovedIdsCount++;
				updatedCluster.RefreshAppearance();
				updatedCluster.RefreshBubblePositionIfSingle();
			}
		}

		// Insert new ids
		for (int i = 0; i < refreshList.Count; ++i)
		{
			var issueInfo = refreshList[i];
			var id = issueInfo.GetId();
			// Ids that already have a cluster keep it until a clusterization result regroups them.
			if (!id2cluster.ContainsKey(id))
			{
				List<MarkerCreateData> list = new List<MarkerCreateData>() { issueInfo };
				IssueClusterInfo info = new IssueClusterInfo(list, issueInfo.pos);
				
				var newCluster = new IssueCluster(smallPins, info, markerPrefab, stampPrefab, smallPinPrefab, clusterPrefab, clusterSmallPrefab, regularParent, parentForSelected);
				newCluster.RefreshAppearance(); // RefreshAppearance has to be before set pos to enable object
				newCluster.RefreshBubble2dPosition(); 
				newCluster.SetIsIssueIdVisible(isIssuedIDsVisible);
				id2cluster[id] = newCluster;
				clustersUpdatedAfterConnect++;
			}
		}

		RefreshSelectedCluster();

		// When nothing was removed or added, no run starts and the existing clusters stay as they
		// are.
		bool clusterUpdated = clustersReleasedByRemovedIdsCount > 0 || clustersUpdatedAfterConnect > 0;

		if (clusterUpdated)
		{
			// Raising the id makes Clusterization_OnClustersFound drop any batch still pending
			// from an earlier run.
			currentProccessId++;
			clusterization.Run(currentProccessId, currentRawData, GetClusterisationRadius(smallPins), currentImgRect.size, delayClusterisationResults);
		}
	}

	public void RefreshClustersViewDueToIssuesChange(List<MarkerComponent> issues)
	{
		for (int i = 0; i < issues.Count; ++i)
		{
			var id = IssueInfo.GetId(issues[i]);
			if (id2cluster.TryGetValue(id, out IssueCluster cluster))
			{
				cluster.RefreshAppearance();
			}
		}
	}

	/// <summary>
	/// Always starts a new run over the clusterization's last issue list. That run delays its
	/// results and sends them as one batch.
	/// </summary>
	public void HandleZoomChanged(in Rect imgRect, bool pinsAreSmall)
	{
		if (smallPins != pinsAreSmall)
		{
			smallPins = pinsAreSmall;
			foreach (var cluster in id2cluster.Values)
				cluster.SetPinSizeIsSmall(smallPins);
		}

		currentImgRect = imgRect;
		currentProccessId++;
		clusterization.HandleZoomChanged(currentProccessId, GetClusterisationRadius(smallPins), currentImgRect.size);
	}

	/// <summary>
	/// Stops the worker and clears its issue list before selection is cleared and every cluster is
	/// recycled.
	/// </summary>
	public void Clear()
	{
		clusterization.StopAndClear();
		ClearSelection();
		foreach (var c in id2cluster.Values)
			c.Recycle();
		id2cluster.Clear();
	}

	// Should be used just for tests
	public int GetClusterCount()
	{
		return id2cluster.Count;
	}

	/// <summary>
	/// Stores the issue and resolves it through its id. If no cluster holds that id, nothing is
	/// selected until a later refresh or rebuild finds it.
	/// </summary>
	public void SelectIssue(MarkerComponent issue, ClashPair? clashId)
	{
		if (issue == null)
			hasSelectedIssue = false;
		else
		{
			hasSelectedIssue = true;
			currentSelectedIssue = new IssueInfo(issue, clashId);
		}

		RefreshSelectedCluster();
	}

	public void ClearSelection()
	{
		SelectIssue(null, null);
	}

	void HandleClusterRadiusChanged()
	{
		currentProccessId++;
		clusterization.Run(currentProccessId, currentRawData, GetClusterisationRadius(smallPins), currentImgRect.size, false);
	}

	private float GetClusterisationRadius(bool IsSmallPins)
	{
		if (IsSmallPins)
		{
			return SMALL_PIN_CLUSTER_RADIUS_RATIO * (clusterRadiusLogic.currentRadius);
		}
		else
		{
			return clusterRadiusLogic.currentRadius;
		}
	}

	void RefreshSelectedCluster()
	{
		bool hasNewSelection = false;
		if (hasSelectedIssue)
		{
			var id = currentSelectedIssue.GetId();
			if (id2cluster.TryGetValue(id, out IssueCluster cluster))
			{
				SelectCluster(cluster);
				hasNewSelection = true;
			}
		}
		if (!hasNewSelection)
		{
			SelectCluster(null);
		}
	}

	/// <summary>
	/// Acts only when the cluster changes, so repeated calls do not restart the pulse. With null
	/// the animation still starts, but SetScale then does nothing.
	/// </summary>
	private void SelectCluster(IssueCluster marker)
	{
		if (selectedCluster != marker)
		{
			StopScaleAnimation();
			selectedCluster?.ToggleSelection(false);
			selectedCluster = marker;
			selectedCluster?.ToggleSelection(true);
			StartScaleAnimation();
		}
	}

	public void StartScaleAnimation()
	{
		StopScaleAnimation();
		// Pulses between 1 and 1.2 through SetScale, which always targets whatever cluster is
		// selected at that moment.
		scaleRoutine = StartCoroutine(MarkerPulseAnimation.Scale(1f, 1.2f, SetScale));
	}

	public void StopScaleAnimation()
	{
		if (scaleRoutine != null)
		{
			StopCoroutine(scaleRoutine);
			scaleRoutine = null;
			SetScale(1f); // restore original scale
		}
	}

	void SetScale(float scale)
	{
		selectedCluster?.SetScale(scale);
	}

	/// <summary>
	/// One run can call this several times, each with the unconsumed clusters from a range of the
	/// worker's list. Reassemble returns true when it built a new cluster, and selection is then
	/// looked up again because the selected id may have moved into that cluster.
	/// </summary>
	private void Clusterization_OnClustersFound(int finishedProcId, List<IssuesClasterization2D.Cluster> newClusters, Vector2 imgSize)
	{
		if (finishedProcId != currentProccessId)
			return;

		bool selectedClusterNeedRefresh = false;
		for (int i = 0; i < newClusters.Count; ++i)
			selectedClusterNeedRefresh |= Reassemble(newClusters[i], imgSize);

		if (selectedClusterNeedRefresh)
			RefreshSelectedCluster();

		// Runs on the first accepted batch after Refresh, so the counts reflect the clusters as
		// they are at that point.
		if (firstClusterInfoAfterRefresh)
		{
			firstClusterInfoAfterRefresh = false;
			RelocateUnusedPrefabsToGlobalTransform(markerPrefab.gameObject, true);
            RelocateUnusedPrefabsToGlobalTransform(stampPrefab.gameObject, true);
            if (smallPinPrefab != null)
				RelocateUnusedPrefabsToGlobalTransform(smallPinPrefab.gameObject, true);
			RelocateUnusedPrefabsToGlobalTransform(clusterPrefab.gameObject, false);
		}
	}

	/// <summary>
	/// Counts distinct clusters whose IsSingle matches isSingleViewPrefab, using flags because
	/// shared clusters repeat in Values, and passes that count to ObjectPool together with
	/// regularParent and the prefab.
	/// </summary>
	private void RelocateUnusedPrefabsToGlobalTransform(GameObject prefab, bool isSingleViewPrefab)
	{
		int prefabZoneCount = 0;
		var clusters = id2cluster.Values.ToList();
		for (int i = 0; i < clusters.Count; ++i)
			clusters[i].flag = true;
		for (int i = 0; i < clusters.Count; ++i)
		{
            var cluster = clusters[i];
			if (cluster.flag)
			{
				cluster.flag = false;
				if (cluster.IsSingle() == isSingleViewPrefab)
					prefabZoneCount++;
			}
		}
		ObjectPool.RelocateInstancesToGlobalTransformIfTheyInThePassedParent(regularParent, prefab, prefabZoneCount);
	}

	/// <summary>
	/// Removes the id from both the cluster's issue list and the map. Returns the cluster, which
	/// may now be empty or hold other ids, so the caller can refresh it; returns null for an
	/// unknown id.
	/// </summary>
	private IssueCluster DeleteIdFromCluster(IssueClashId id)
	{
		if (id2cluster.TryGetValue(id, out IssueCluster cluster))
		{
			var info = cluster.issueClusterInfo;
			var index = info.issuesInfo.FindIndex(issue => issue.GetId() == id);
			if (index >= 0)
				info.issuesInfo.RemoveAt(index);
			else
				Debug.LogError("id is not in the cluster");
			id2cluster.Remove(id);
			return cluster;
		}
		return null;
	}

	/// <summary>
	/// Skips a result that is one id already sitting alone, and drops ids removed since the run
	/// began. The remaining ids leave their old clusters, which are refreshed. A new cluster is
	/// placed at the pixel position normalised by image size, so (300,150) in a 600x300 image gives
	/// (0.5,0.5).
	/// </summary>
	private bool Reassemble(IssuesClasterization2D.Cluster clusterData, Vector2 imgSize)
	{
		if (SameSingleClusterExists(clusterData))
			return false;

		var issuesDataToAdd = FilterByExistingIds(clusterData.issuesInfo);
		if (!issuesDataToAdd.Any())
			return false;

		var changedBubbles = RemoveIdsFromCurrentClusters(issuesDataToAdd);

		foreach (var bubble in changedBubbles)
		{
			bubble.RefreshAppearance();
			bubble.RefreshBubblePositionIfSingle();
		}
		
		var pos01 = new Vector2(clusterData.posPx.x / imgSize.x, clusterData.posPx.y / imgSize.y);
		var info = new IssueClusterInfo(issuesDataToAdd, pos01);
		
		var cluster = new IssueCluster(smallPins, info, markerPrefab, stampPrefab, smallPinPrefab, clusterPrefab, clusterSmallPrefab, regularParent, parentForSelected);
		cluster.RefreshAppearance(); // RefreshAppearance has to be before set pos to enable object
		cluster.SetIsIssueIdVisible(isIssuedIDsVisible);
		cluster.RefreshBubble2dPosition();

		for (int i = 0; i < info.issuesInfo.Count; ++i)
		{
			var id = info.issuesInfo[i].GetId();
			id2cluster[id] = cluster;
		}

		return true;
	}

	/// <summary>
	/// The worker ran on a snapshot of the data, so only ids still present in the map are kept.
	/// </summary>
	public List<MarkerCreateData> FilterByExistingIds(List<MarkerCreateData> list)
	{
		var result = new List<MarkerCreateData>();
		foreach (var issue in list)
		{
			if (id2cluster.ContainsKey(issue.GetId()))
				result.Add(issue);
		}
		return result;
	}

	private bool SameSingleClusterExists(IssuesClasterization2D.Cluster clusterData)
	{
		return clusterData.issuesInfo.Count == 1 &&
			id2cluster.TryGetValue(clusterData.issuesInfo[0].GetId(), out var cluster) &&
			cluster.issueClusterInfo.issuesInfo.Count == 1;
	}

	/// <summary>
	/// A HashSet makes each cluster that loses several ids appear, and get refreshed, only once.
	/// </summary>
	private HashSet<IssueCluster> RemoveIdsFromCurrentClusters(List<MarkerCreateData> issuesInfo)
	{
		var changedBubbles = new HashSet<IssueCluster>();
		for (int i = 0; i < issuesInfo.Count; ++i)
		{
			var id = issuesInfo[i].GetId();
			var cluster = DeleteIdFromCluster(id);
			if (cluster != null)
			{
				changedBubbles.Add(cluster);
			}
		}
		return changedBubbles;
	}

	public bool ClickAction(Vector2 mousepos)
	{
		var cluster = GetClusterUnderMouse(mousepos);
		if(cluster != null)
		{
			OnClusterClicked.Invoke(cluster, cluster.issueClusterInfo.pos);
		}
		return cluster != null;
	}

	public bool DoubleClickAction(Vector2 mousePos)
	{
		var cluster = GetClusterUnderMouse(mousePos);
		if(cluster != null)
		{
			OnClusterDoubleClicked.Invoke(cluster, cluster.issueClusterInfo.pos);
		}
		return cluster != null;
	}

	/// <summary>
	/// Converts the UI point with AdoptUIToScreen and returns the first cluster that reports a hit,
	/// in dictionary order; a shared cluster may be tested more than once.
	/// </summary>
	private IssueCluster GetClusterUnderMouse(Vector2 mousepos)
	{
		mousepos = mousepos.AdoptUIToScreen();
		foreach (var cluster in id2cluster.Values)
		{
			if (cluster.IsClicked(mousepos))
				return cluster;
		}
		return null;
	}
}
