/*
 * Shows a popup listing stamps in groups (copied stamps, recent stamps, then each stamp category),
 * narrowed by a text filter, and hands the pick to one-shot callbacks. Open makes the popup
 * visible, stores onSelect and onCancel, and rebuilds one presenter per stamp. Clicking an item,
 * pressing Enter on a toggled item, the clear button and the close button all end in HideAndClear
 * followed by one callback. The grouped list is built lazily on first access, and hotkeys pass
 * through a queue registered with that list.
 */
using aux;
using input2;
using input2.tools;
using System;
using System.Collections.Generic;
using System.Linq;
using ui;
using ui.common;
using ui.groups_list;
using info;
using ui6;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using com.evvirel.shared.Runtime;


public class GUISelectStampForIssueCreation : MonoBehaviour, IToggleConsumer, IConsumer
{
	[SerializeField] public iGUI.iGUIElement container;
	[SerializeField] Area popupClickArea;
	[SerializeField] SimpleFilterViewImpl objectsFilterView;
	[SerializeField] CustomHeightListBuilderIGUI listBuilder;
	[SerializeField] iGUI.iGUILabel noMatchesFoundLabel;
	[SerializeField] Element closeButton;
	[SerializeField] Element clearButton;
	[SerializeField] Element blocker;
	[SerializeField, Header("prefabs")] SelectAbrInfoElementView stampsPrefab;
	[SerializeField] DelimeterView5 delimeterPrefab;

	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	Action<IStampDataForList> onSelect;
	Action onCancel;

	FilterImpl<StampSelectableToggleablePresenter> filter = new FilterImpl<StampSelectableToggleablePresenter>();
	List<StampSelectableToggleablePresenter> presenters = new List<StampSelectableToggleablePresenter>();
	ToggleHolder<StampSelectableToggleablePresenter> selectionHolder = new ToggleHolder<StampSelectableToggleablePresenter>();

	/// <summary>
	/// Setting visibility also enables the container and switches the list builder, keeping the
	/// three in step.
	/// </summary>
	bool IsVisible
	{
		get => VisibleProp.Value;
		set
		{
			container.setEnabled(value);
			VisibleProp.Value = value;
			listBuilder.IsActive = value;
		}
	}

	GroupsListGeneric<StampSelectableToggleablePresenter> _itemsList;
	GroupsListGeneric<StampSelectableToggleablePresenter> itemsList
	{
		get
		{
			// Built on first access, which Start reaches through InitHotkeys; the prefab pools are
			// seeded with one instance each.
			if (_itemsList == null)
			{
				stampsPrefab.CreatePool(1);
				delimeterPrefab.CreatePool(1);

				_itemsList = new GroupsListGeneric<StampSelectableToggleablePresenter>(listBuilder, DelimeterBuilder, new NaturalOrderComparer(), new NaturalOrderComparer(), false);
				_itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
				_itemsList.ToggleMultiOpertaions(false);
				_itemsList.ReOrder();
			}
			return _itemsList;
		}
	}

	DelimeterPresenter DelimeterBuilder()
	{
		return new DelimeterPresenter(delimeterPrefab);
	}

	ConsumersQueueAll queue;

	void Awake()
	{
		blocker.clickCallback += () => { };
		filter.ConnectRequest(new StringFilterRequest<StampSelectableToggleablePresenter>(objectsFilterView, 0));
		filter.OnFilterChanged += OnFilterChanged;
		// The builder is linked to a holder created over the presenters list, which Refresh fills
		// and ClearList empties.
		listBuilder.LinkList(new ElementsHolderCustom<StampSelectableToggleablePresenter>(presenters));
	}

	void Start()
	{
		closeButton.clickCallback += HandleCloseClick;
		clearButton.clickCallback += HandleClearClicked;
		InitHotkeys();
	}

	public void Open(string currentStampId, Action<IStampDataForList> onSelect, Action onCancel, bool showResetButton = true)
	{
		IsVisible = true;
		this.onSelect = onSelect;
		this.onCancel = onCancel;

		Refresh(currentStampId);

		clearButton.enabled = showResetButton;
	}

	void Refresh(string currentStampId)
	{
		// Groups are rebuilt on every open; presenters start empty because every exit path runs
		// HideAndClear, which clears them.
		itemsList.RemoveAllGroups(false, false);
		var categories = GetCategories();
		for (int i = 0; i < categories.Count; i++)
		{
			var cat = categories[i];
			// Groups are keyed by category id and given their list index as a string: copied
			// stamps get "0", recent stamps "1", Stamps categories "2" onward.
			itemsList.SetGroup(cat.id, new ui.groups_list.Group(i.ToString(), cat.nameStr), false, false);
		}

		foreach (var cat in categories)
		{
			for (int i = 0; i < cat.Count; i++)
			{
				var stamp = cat.Get(i);
				var data = new StampSelectableToggleablePresenter.InitData(stamp, cat.id, i.ToString(), stampsPrefab);
				var presenter = new StampSelectableToggleablePresenter(data);
				// Each new presenter is marked against the current filter at once, so
				// RefreshNoMatchesLabel below sees correct flags.
				presenter.isFiltered = !filter.PassFilter(presenter);
				presenter.OnClick += () => QuitWithSelected(presenter);
				presenters.Add(presenter);
			}
		}

		RefreshNoMatchesLabel();

		StampSelectableToggleablePresenter selected = null;  
		// If the id is null or matches no presenter, selected stays null and the list just scrolls
		// to the top.
		if(currentStampId != null)
		{
			selected = SelectStamp(currentStampId);
		}

		itemsList.FullRefresh(presenters);
		if (selected != null)
		{
			// The found stamp is clicked again after FullRefresh and the list scrolled to it.
			itemsList.Presenter_OnClick(selected);
			itemsList.FocusOnElem(selected, 0, false, false, false);
		}
		else
		{
			listBuilder.ScrollToTop();
		}

		objectsFilterView.TextField.Value = string.Empty;
		objectsFilterView.TextField.focus();
	}

	private static List<IGeneralCategoryData> GetCategories()
	{
		var list = new List<IGeneralCategoryData>
		{
			LSingleton<CopiedStamps>.Instance, 
			LSingleton<Stamps>.Instance.recentStamps
		};
		foreach(var cat in LSingleton<Stamps>.Instance.GetCategories())
		{
			list.Add(cat);
		}
		return list;
	}

	StampSelectableToggleablePresenter SelectStamp(string currentStampId)
	{
		var presenter = presenters.Find(p => p.creationData.id == currentStampId);
		Select(presenter);
		return presenter;
	}

	void Clear()
	{
		ClearList();
		Select(null);
	}

	void ClearList()
	{
		presenters.Clear();
		itemsList.FullRefresh(presenters);
	}

	void HandleItemsSelectedByEnter(List<ToggleDataStruct<StampSelectableToggleablePresenter>> toggledItems)
	{
		// When nothing is toggled, FirstOrDefault yields a default struct whose data is null, so
		// Enter does nothing.
		var toggled = toggledItems.FirstOrDefault(x => x.IsToggled);
		if (toggled.data != null)
		{
			QuitWithSelected(toggled.data);
		}
	}

	void Select(StampSelectableToggleablePresenter presenter)
	{
		itemsList.Presenter_OnClick(presenter);
		selectionHolder.Set(presenter);
	}

	void OnFilterChanged()
	{
		presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
		itemsList.RefreshDelimeters();
		RefreshNoMatchesLabel();
	}

	void RefreshNoMatchesLabel()
	{
		if(noMatchesFoundLabel != null)
		{
			bool show;
			string text;
			// An empty list shows the no-templates text whatever the filter; otherwise the label
			// shows only when every presenter is filtered out, e.g. 3 of 3 filtered shows it, 2 of
			// 3 hides it.
			if(presenters.Count == 0)
			{
				show = true;
				text = UserText.GetLocalizedString("Current project doesn't have any stamp templates");
			}
			else
			{
				show = presenters.TrueForAll(p => p.isFiltered);
				text = UserText.NoMatchesFound;
			}

			noMatchesFoundLabel.enabled = show;
			noMatchesFoundLabel.label.text = text;
		}
	}

	void HandleClearClicked()
	{
		// Clearing reports a null stamp through onSelect rather than cancelling.
		IStampDataForList choise = null;
		QuitWithSelected(choise);
	}

	void HandleCloseClick()
	{
		QuitWithCancel();
	}

	void QuitWithSelected(StampSelectableToggleablePresenter choise)
	{
		QuitWithSelected(choise.creationData);
	}

	void QuitWithCancel()
	{
		HideAndClear();
		// Both fields are nulled before the saved callback runs, so a callback that reopens the
		// popup keeps the callbacks it passes to Open.
		var callbackRef = onCancel;
		onCancel = null;
		onSelect = null;
		callbackRef?.Invoke();
	}

	void QuitWithSelected(IStampDataForList choise)
	{
		HideAndClear();
		var callbackRef = onSelect;
		onCancel = null;
		onSelect = null;
		callbackRef?.Invoke(choise);
	}

	void HideAndClear()
	{
		objectsFilterView.TextField.unFocus();

		IsVisible = false;
		Clear();
	}

	bool IToggleConsumer.IsActive => IsVisible;



	void InitHotkeys()
	{
		queue = new ConsumersQueueAll("GUI SelectStamp For IssueCreation", true);
		queue.Register(itemsList);
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		// queue is null until Start has run InitHotkeys; the input is consumed in full either way.
		queue?.Consume(inputData);

		//  режет пропагацию все хоткеев
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		queue.Fill(log);
	}
}
