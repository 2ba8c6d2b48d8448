/*
 * Manages the one on-sheet bubble drawn for a group of issues. An empty group has no bubble, one
 * issue gets a small pin, a stamp or an issue marker, and several issues get a cluster showing how
 * many issues share each color. Bubbles come from an object pool and are held both in a typed slot
 * and in currentBubble; switching kind returns the old bubble to the pool first. The setters for
 * size, selection, scale and ID visibility re-run RefreshAppearance or the ID refresh, and callers
 * place the bubble at the issue's own position or at the cluster position.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto;
using vim;
using Vector2 = UnityEngine.Vector2;
using markup.create;
using Color = UnityEngine.Color;

public class IssueCluster
{
	public IssueClusterInfo issueClusterInfo;

	private Stamp2D stampPrefab;
	private Issue2D markerPrefab;
	private SmallPin2D smallPinPrefab;
	private Cluster2D clusterPrefab;
	private Cluster2D clusterSmallPrefab;
	private ISheetBubble currentBubble;

	private Transform bubblesContainer;
	private Transform selectedBubbleContainer;
	private bool isSelected;
	bool IsIDsVisible = false;
	public bool flag = false;
	bool pinSizeIsSmall = false;
	/// <summary>
	/// Stored so it can be reapplied to any bubble that RefreshAppearance creates later.
	/// </summary>
	float currentBubbleScale = 1;
	SmallPin2D smallPinInstance;
	Stamp2D stampInstance;
	Issue2D markerInstance;
	Cluster2D clusterSmallInstance;
	Cluster2D clusterInstance;

	public IssueCluster(bool isSmall, IssueClusterInfo issueClusterInfo, Issue2D markerPrefab, Stamp2D stampPrefab, SmallPin2D smallPinPrefab, Cluster2D clusterPrefab, Cluster2D clusterSmallPrefab, Transform bubblesContainer, Transform selectedBubbleContainer)
	{
		pinSizeIsSmall = isSmall;
		this.issueClusterInfo = issueClusterInfo;
		this.stampPrefab = stampPrefab;
		this.markerPrefab = markerPrefab;
		this.smallPinPrefab = smallPinPrefab;
		this.clusterPrefab = clusterPrefab;
		this.clusterSmallPrefab = clusterSmallPrefab;
		this.bubblesContainer = bubblesContainer;
		this.selectedBubbleContainer = selectedBubbleContainer;
	}

	public void SetPinSizeIsSmall(bool isSmall)
	{
		if (pinSizeIsSmall != isSmall)
		{
			pinSizeIsSmall = isSmall;
			// Appearance is refreshed first because the size switch may spawn a new bubble, and
			// that new bubble then needs its position set.
			RefreshAppearance();
			RefreshBubble2dPosition();
		}
	}

	public bool IsSingle() => issueClusterInfo.issuesInfo.Count == 1;

	public void SetScale(float scale)
	{
		currentBubbleScale = scale;
		currentBubble?.SetScale(currentBubbleScale);
	}

	public void SetIsIssueIdVisible(bool value)
	{
		IsIDsVisible = value;
		FullRefreshIdOnCurrentBubble();
	}

	public void FullRefreshIdOnCurrentBubble()
	{
		if (currentBubble == null)
			return;
		// Clusters are left untouched. Only a single issue shows an ID, and never on a bubble that
		// reports IsSmall.
		if (IsSingle())
		{
			if (!currentBubble.IsSmall)
			{
				var id = GetID();
				currentBubble.SetMarkerID(id);
				// GetID returns 0 when it cannot resolve an ID, so that case is never shown.
				currentBubble.SetIsIDVisible(IsIDsVisible && id > 0);
			}
			else
				currentBubble.SetIsIDVisible(false);
		}
	}

	/*
	 * Some id cases:
	 * Normal issue id - id
	 * Clash #1 - id
	 * Clash #2    - clashid
	 * Clash #n    - clashid
	 * */
	public long GetID()
	{
		long id = 0;
		if (issueClusterInfo.issuesInfo.Count == 1)
		{
			var issueData = issueClusterInfo.issuesInfo[0];

			if (issueData != null)
			{
				id = issueData.marker.data.Id;

				// If clash and has index id
				if (issueData.clashId != null)
					id = GetClashId(issueData);
			}
		}
		return id;
	}

	public void RefreshAppearance()
	{
		// change instance, destroy others
		var parent = isSelected ? selectedBubbleContainer : bubblesContainer;

		var data = issueClusterInfo.issuesInfo;

		if (data.Count == 0) // move to pool
		{
			Recycle();
		}
		else if (data.Count == 1)
		{
			var issueData = data[0];

			var cs = CustomStatusHelper.GetCustomStatus(issueData.marker.data);
			aux.TypeHelperShared.LogTask("REV-21195");
			// A custom status background takes precedence over the standard status color.
			var color = cs.HasValue ? cs.Value.BackgroundColor.ToColor() : MarkersHelperShared.statuses[issueData.marker.data.Status].color;

			if (pinSizeIsSmall)
			{
				var issueCircle = EnsureBubbleCreated<SmallPin2D>(smallPinPrefab, SmallPinSetter, SmallPinGetter, parent);

				// Clashes draw as squares and stamps as round pins; other issues keep the pin
				// shape.
				SmallPin2D.ViewMode viewMode = SmallPin2D.ViewMode.Pin;

				if (issueData.marker.data.IsClash())
					viewMode = SmallPin2D.ViewMode.Square;
				else if (issueData.marker.data.IsStamp())
					viewMode = SmallPin2D.ViewMode.Round;

				issueCircle.RefreshViewMode(viewMode);
				issueCircle.Refresh(color, isSelected);
			}
			else
			{
				if (issueData.marker.data.IsStamp())
				{

					var issueCircle = EnsureBubbleCreated<Stamp2D>(stampPrefab, StampSetter, StampGetter, parent);
					var color2 = issueData.marker.data.GetStampColor();
					issueCircle.Refresh(issueData.marker.data.IsClash(), color, isSelected, color2);
					issueCircle.SetText(issueData.marker.data.GetABR());
				}
				else
				{
					var issueCircle = EnsureBubbleCreated<Issue2D>(markerPrefab, RegularSetter, RegularGetter, parent);

					var mode = GetViewMode(issueData);

					issueCircle.RefreshViewMode(mode);
					issueCircle.Refresh(color, isSelected);
				}
			}

			FullRefreshIdOnCurrentBubble();

		}
		else
		{
			// Counts issues per color. For example, two issues of one color and one of another
			// give [(first, 2), (second, 1)] for the cluster view.
			Dictionary<Color, int> colorMap = new();
			foreach (var issueData in data)
			{
				aux.TypeHelperShared.LogTask("REV-21195");
				var customStatus = CustomStatusHelper.GetCustomStatus(issueData.marker.data);
				var color = customStatus.HasValue ? customStatus.Value.BackgroundColor.ToColor() :  ColorsDef.GetStatusColor(issueData.marker.data.Status);

				colorMap.TryGetValue(color, out var count);
				colorMap[color] = count + 1;
			}

			// The small and normal clusters use separate slots, so toggling pin size replaces the
			// cluster bubble instead of reusing it.
			var cluster = EnsureBubbleCreated<Cluster2D>(pinSizeIsSmall ? clusterSmallPrefab : clusterPrefab, pinSizeIsSmall ? new System.Action<Cluster2D>(ClusterSmallSetter) : new System.Action<Cluster2D>(ClusterSetter), pinSizeIsSmall ? new System.Func<Cluster2D>(ClusterSmallGetter) : new System.Func<Cluster2D>(ClusterGetter), parent);

			var pairs = colorMap.Select(pair => (pair.Key, pair.Value)).ToList();

			cluster.RefreshView(isSelected, pairs);
		}

		// Reapplied every time so that a selection change moves an existing bubble between
		// containers and a freshly spawned bubble gets the stored scale.
		if (currentBubble != null)
		{
			currentBubble.EnsureParentIs(parent);
			currentBubble.SetScale(currentBubbleScale);
		}
	}

	/// <summary>
	/// Resolves the clash number at clashId's index, using the Number of the rclash item when
	/// rclash exists. Otherwise it removes "Clash" from the clash item's Name and parses the rest,
	/// e.g. "Clash12" gives 12. An out-of-range index or an unparsable name leaves 0.
	/// </summary>
	private long GetClashId(IssueSheetCache.MarkerCreateData issue)
	{
		long id = 0;
		if (issue.clashId != null)
		{
			var index = issue.clashId.Value.index;
			var markerData = issue.marker.selectedData;

			var rclash = markerData.rclash;
			var clash = markerData.clash;

			if (rclash != null)
			{
				if (index >= 0 && rclash.Items?.Count > index)
					id = rclash.Items[index].Number;
			}
			else if (clash != null)
			{
				if (index >= 0 && clash.Items?.Count > index && int.TryParse(clash.Items[index].Name.Replace("Clash", ""), out int newID))
					id = newID;
			}
		}
		return id;
	}

	SmallPin2D SmallPinGetter() => smallPinInstance;

	void SmallPinSetter(SmallPin2D inst) => smallPinInstance = inst;

	Stamp2D StampGetter() => stampInstance;

	void StampSetter(Stamp2D inst) => stampInstance = inst;

	Issue2D RegularGetter() => markerInstance;

	void RegularSetter(Issue2D inst) => markerInstance = inst;

	Cluster2D ClusterSmallGetter() => clusterSmallInstance;

	void ClusterSmallSetter(Cluster2D inst) => clusterSmallInstance = inst;

	Cluster2D ClusterGetter() => clusterInstance;

	void ClusterSetter(Cluster2D inst) => clusterInstance = inst;

	/// <summary>
	/// When the slot read by getter is empty, any current bubble of another kind goes back to the
	/// pool and every slot is cleared before a new bubble is spawned. That way only one kind is
	/// held at a time, and it is the one in currentBubble.
	/// </summary>
	T EnsureBubbleCreated<T>(T prefab, System.Action<T> setter, System.Func<T> getter, Transform parentTransform) where T : MonoBehaviour, ISheetBubble
	{
		if (getter() == null)
		{
			Recycle();
			var inst = CreateBubble(prefab, parentTransform);
			setter(inst);
			currentBubble = inst;
		}

		return getter();
	}

	T CreateBubble<T>(T prefab, Transform parentTransform) where T : MonoBehaviour, ISheetBubble
	{
		var item = ObjectPool.MySpawn(prefab.gameObject, parentTransform, out var isNew);
		var result = item.GetComponent<T>();
		// Only reused instances are reparented here, with their local coordinates kept.
		if (!isNew)
			result.containerTransform.SetParent(parentTransform, false);
		return result;
	}

	/// <summary>
	/// Returns the current bubble to the pool and clears every slot, so the next RefreshAppearance
	/// spawns a fresh one. Does nothing when no bubble exists.
	/// </summary>
	public void Recycle()
	{
		if (currentBubble != null)
		{
			currentBubble.CallRecycle(false);
			currentBubble = null;

			smallPinInstance = null;
			stampInstance = null;
			markerInstance = null;
			clusterSmallInstance = null;
			clusterInstance = null;
		}
	}

	public void RefreshBubblePositionIfSingle()
	{
		if (IsSingle())
			RefreshBubble2dPosition();
	}

	/// <summary>
	/// Logs an error when called before any bubble exists, e.g. for an empty group.
	/// </summary>
	public void RefreshBubble2dPosition()
	{
		if (currentBubble != null)
		{
			Vector2 pos;

			// If single - move to it's position
			// Otherwise - moving it to cluster pos
			if (IsSingle())
				pos = issueClusterInfo.issuesInfo[0].pos;
			else
				pos = issueClusterInfo.pos;

			currentBubble.SetPosition2D(pos);
		}
		else
			Debug.LogError("currentBubble == null");
	}

	public void ToggleSelection(bool select)
	{
		isSelected = select;
		RefreshAppearance();
	}

	/// <summary>
	/// False while no bubble exists.
	/// </summary>
	public bool IsClicked(Vector2 pos) => currentBubble != null && currentBubble.IsClicked(pos);

	/// <summary>
	/// Picks the marker look. More than one clash gives CLASH_MULTI and exactly one gives
	/// CLASH_SINGLE; otherwise a marker created on the sheet is ISSUE_2D, one with a camera is
	/// ISSUE_3D, and anything else is ISSUE.
	/// </summary>
	Issue2D.ViewMode GetViewMode(IssueSheetCache.MarkerCreateData issueData)
	{
		Issue2D.ViewMode result = Issue2D.ViewMode.ISSUE;

		var data = issueData.marker.selectedData;

		var clashesCount = MarkersHelperShared.GetClashesCount(data);
		if (clashesCount > 0)
		{
			if (clashesCount > 1)
				result = Issue2D.ViewMode.CLASH_MULTI;
			else
				result = Issue2D.ViewMode.CLASH_SINGLE;
		}
		else if (data.IsMarkerCreatedOnSheet())
		{
			result = Issue2D.ViewMode.ISSUE_2D;
		}
		else if (data.Camera != null)
		{
			result = Issue2D.ViewMode.ISSUE_3D;
		}

		return result;
	}
}

/// <summary>
/// Issues grouped at one spot; pos is where the bubble goes when the group holds more than one
/// issue.
/// </summary>
public struct IssueClusterInfo
{
	public List<IssueSheetCache.MarkerCreateData> issuesInfo;
	public Vector2 pos;

	public IssueClusterInfo(List<IssueSheetCache.MarkerCreateData> issuesInfo, Vector2 pos)
	{
		this.issuesInfo = issuesInfo;
		this.pos = pos;
	}
}
