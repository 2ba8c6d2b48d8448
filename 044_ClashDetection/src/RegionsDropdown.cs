/*
 * Drop-down list of server regions. Region data, either passed in or fetched synchronously from
 * the web service, is sorted by localized name, optionally headed by an automatic region, and
 * rebuilt as a column of toggle buttons. Choosing an item sets SelectedItem, which switches the
 * toggles, retitles the expand button, raises OnSelectedItemChanged and stores the region id in
 * PlayerPrefs. Awake reads that stored id back, so the region is preselected on the next load. The
 * expand button opens and folds the list, and a click outside it folds it.
 */
using amazon.lib;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using vim;
using vim.AppOp;
using System.Collections;
using System;

using System.Linq;
using System.Collections.Generic;


using Object = UnityEngine.Object;

public class RegionsDropdown : MonoBehaviour
{
	[SerializeField]
	float maxHeight = 204;
	[SerializeField]
	ToggleButton expandButton;
	[SerializeField]
	ToggleButton expandButtonTextComponent;

	[Space]
	[SerializeField]
	private string selectedRegionIdKey = "login.selected.region.id.key";

	[Space]
	[SerializeField]
	Area itemsArea;
	[SerializeField]
	Transform itemsContainer;
	[SerializeField]
	iGUI.iGUIScrollView scrollView;
	[SerializeField]
	ToggleButton itemPrefab;
	[SerializeField]
	bool autoRegionPresent = true;

	/// <summary>
	/// Maps each region id to its toggle so that selection changes switch the right buttons. It is
	/// rebuilt on every Repaint, and a duplicated id keeps only the last toggle.
	/// </summary>
	Dictionary<string, ToggleButton> id2control = new Dictionary<string, ToggleButton>();
	List<ToggleButton> toggleItems = new List<ToggleButton>();

	ServerNode _selectedItem; 
	public ServerNode SelectedItem
	{
		get { return _selectedItem; }
		// Setting the same node does nothing. A non-null node must have its id among the current
		// toggles, because the dictionary lookup has no fallback.
		set {
			if (_selectedItem == value) {
				return;
			}

			Debug.Log("selected item will changed: " + _selectedItem?.id + " => " + value?.id);

			if(_selectedItem != null)
			    id2control [_selectedItem.id].Off();

			_selectedItem = value;


            if (_selectedItem != null)
                id2control[_selectedItem.id].On();

            expandButtonTextComponent.Title = LoginHelper.RegionName(_selectedItem);
            OnSelectedItemChanged?.Invoke();
            LastSelectedInComboBoxRegionId = _selectedItem != null ? _selectedItem.id : string.Empty;
		}
	}

	public event Action OnSelectedItemChanged;

	void Awake()
	{
		_lastSelectedInComboBoxRegionId = PlayerPrefs.GetString(selectedRegionIdKey, string.Empty);

		itemsArea.clickCallback += delegate { };
		// A click outside the open list folds it after a 0.1 s delay.
		itemsArea.OnExternalClick += delegate
		{
			StartCoroutine(FoldWithDelay());
		};

		expandButton.clickCallback += delegate
		{
			Expanded = !Expanded;
		};
	}

	string _lastSelectedInComboBoxRegionId;
	/// <summary>
	/// Id last chosen in the combo box, loaded from PlayerPrefs in Awake and written back only when
	/// it changes. It is empty when nothing is selected.
	/// </summary>
	string LastSelectedInComboBoxRegionId
	{
		get { return _lastSelectedInComboBoxRegionId; }
		set {
			if(_lastSelectedInComboBoxRegionId == value) {
				return;
			}
			_lastSelectedInComboBoxRegionId = value;
			PlayerPrefs.SetString(selectedRegionIdKey, _lastSelectedInComboBoxRegionId);
		}
	}

	ServerNodes rawRegions;
	public ServerNodes RawRegions
	{
		get { return rawRegions; }
		// Assigning a different object triggers a full rebuild through Repaint; assigning the same
		// reference does nothing.
		private set
		{
			if (rawRegions == value)
				return;

			rawRegions = value;

			Repaint();
		}
	}

	// info how last updated data was received, successfully or not
	public ResultInfo LastRequestResult { get; private set; }

	/// <summary>
	/// With data, this uses it directly. With null, it blocks on Web.GetServersList and stores the
	/// returned ResultInfo in LastRequestResult.
	/// </summary>
	public void UpdateData(ServerNodes rawRegions = null)
	{
		if (rawRegions != null) {
			this.RawRegions = rawRegions;
		}
		else {
			UpdateDataSync();
		}
	}

	private void UpdateDataSync() {
		LastRequestResult = Web.GetServersList(out ServerNodes usrData);
		this.RawRegions = usrData;
	}

	private async void UpdateDataAsync()
	{
		this.RawRegions = null;
		var (result, usrData) = await Web.GetServersListAsync(ResourceGuard.App.Token);
		this.RawRegions = usrData;
	}

	public void Repaint()
	{
		Repaint(rawRegions, autoRegionPresent);
	}

	void Repaint(ServerNodes rawRegions, bool addAuto)
	{
		var (items, current) = GetSortedWrappedData(rawRegions, addAuto);
		Repaint(items, current);
	}

	(IReadOnlyList<ServerNode> nodes, ServerNode currentNode) GetSortedWrappedData(ServerNodes rawRegions, bool addAuto)
	{
		List<ServerNode> nodes = new List<ServerNode>();
		ServerNode currentNode = null;
		// The current node starts as the first node and is replaced by any node whose id matches
		// the saved id. For example, a saved id that matches the second of three nodes selects
		// that node; with no match, the first node stays.
		if(rawRegions?.nodes != null)
		{
			foreach(var node in rawRegions.nodes)
			{
				var localNode = node;

				nodes.Add(localNode);
				if (node.id == this.LastSelectedInComboBoxRegionId || currentNode == null)
				{
					currentNode = localNode;
				}
			}
		}

		var sorted = LoginHelper.SortByLocalizedName(nodes);

		// When the automatic region is enabled, it goes first in the list and becomes the current
		// node, overriding the saved choice.
		if(addAuto && rawRegions != null)
		{
			currentNode = rawRegions.auto;
			sorted.Insert(0, currentNode);
		}

		return (sorted, currentNode);
	}

	void Repaint(IReadOnlyList<ServerNode> items, ServerNode current)
	{
		// Destroys the old toggles and resets _selectedItem directly rather than through the
		// setter, because the old id may no longer have a toggle to switch off.
		toggleItems.ForEach(
			iter =>
			{
				iter.transform.parent = null;
				Object.Destroy(iter.gameObject);
			});
		toggleItems.Clear();
		this.id2control.Clear();
		this._selectedItem = null;

        var padding = 3f;
		float itemHeight = itemPrefab.rect.height;

		for (int i = 0; i < items.Count; i++)
		{
			ServerNode info = items[i];
			var item = Object.Instantiate(itemPrefab);
			item.transform.parent = itemsContainer;
			item.order = i;
			// Items stack at a fixed step of item height plus 3 px; for example, 30 px items sit
			// at y = 0, 33 and 66.
			item.positionAndSize.y = i * (itemHeight + padding);
			item.gameObject.name = string.Format("{0:000}.{1}", i, info.name);

			var local = info;
			item.clickCallback += delegate
			{
				SelectedItem = local;
				Expanded = false;
			};

			item.Title = LoginHelper.RegionName(info);

			toggleItems.Add(item);
			this.id2control[info.id] = item;
		}

		scrollView.refreshRect();
		// Assigned through the setter only after the toggles exist, so the current item is
		// switched on and its id is saved.
		SelectedItem = current;

		int itemsCount = items.Count;
		// Counts gaps only between items; for example, three 30 px items give 30*3 + 3*2 = 96.
		var scrollheight = itemHeight * itemsCount + padding * (itemsCount - 1);
		UpdateLayout(scrollheight);
	}

	private void UpdateLayout(float height) {
		var rectPadding = 10f;
		// The visible area is the content height plus 10 px, capped at maxHeight. For example, 96
		// becomes 106, while 300 is capped at 204 with the default.
		var rectMaxHeight = Mathf.Min(height + rectPadding, maxHeight);
		this.itemsArea.setHeight(rectMaxHeight);

		this.scrollView.areaHeight = height;
		// The button is blocked when nothing is selected, as happens after an empty region list.
		this.expandButton.Blocked = this.SelectedItem == null;
		this.scrollView.refreshRect();
	}

	bool _expanded;
	public bool Expanded
	{
		get
		{
			return _expanded;
		}

		set
		{
			if (_expanded == value)
				return;

			_expanded = value;

			// Shows or hides the item area and sets the expand button's state to 1 when open and 0
			// when folded.
			itemsArea.setEnabled(_expanded);
			expandButton.CurrentState = _expanded ? 1 : 0;
		}
	}

	IEnumerator FoldWithDelay()
	{
		yield return new WaitForSeconds(0.1f);
		Expanded = false;
	}
}
