/*
 * Shows a popup listing stamps grouped as copied stamps, recent stamps, then each stamp category,
 * narrowed by a text filter, and reports the pick through one-shot callbacks. Open shows it,
 * stores onSelect and onCancel and rebuilds one presenter per stamp. Clicking an item, pressing
 * Enter on a toggled item, the close button or a click outside the popup area all end in
 * HideAndClear and then one callback. onSelect receives NN-wrapped stamps, while a null choice
 * turns into a cancel.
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


public class GUISelectStampPopup : MonoBehaviour, IToggleConsumer, IConsumer
{
	[SerializeField] public iGUI.iGUIElement container;
	[SerializeField] Area popupClickArea;
	[SerializeField] SimpleFilterViewImpl objectsFilterView;
	[SerializeField] CustomHeightListBuilderIGUI listBuilder;
	[SerializeField] iGUI.iGUILabel noMatchesFoundLabel;
	[SerializeField] Element closeButton;
	[SerializeField] Element blocker;
	[SerializeField, Header("prefabs")] SelectAbrInfoElementView stampsPrefab;
	[SerializeField] DelimeterView5 delimeterPrefab;

	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	Action<NN<IStampDataForList>> onSelect;
	Action onCancel;

	FilterImpl<StampSelectableToggleablePresenter> filter = new FilterImpl<StampSelectableToggleablePresenter>();
	List<StampSelectableToggleablePresenter> presenters = new List<StampSelectableToggleablePresenter>();
	ToggleHolder<StampSelectableToggleablePresenter> selectionHolder = new ToggleHolder<StampSelectableToggleablePresenter>();

	bool IsVisible
	{
		get => VisibleProp.Value;
		set
		{
			// Visibility also drives the container and the list builder, so they change together.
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
			// Built on first access, reached from Start through InitHotkeys; each prefab pool
			// starts with one instance.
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
		listBuilder.LinkList(new ElementsHolderCustom<StampSelectableToggleablePresenter>(presenters));
		// A click outside the popup area cancels, but only while the popup is shown.
		popupClickArea.OnExternalClick += PopupClickArea_OnExternalClick;
		iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
	}

	void PopupClickArea_OnExternalClick()
	{
		if(IsVisible)
		{
			HandleCloseClick();
		}
	}

	void Start()
	{
		closeButton.clickCallback += HandleCloseClick;
		InitHotkeys();
	}

	public void Open(Action<NN<IStampDataForList>> onSelect, Action onCancel)
	{
		IsVisible = true;
		this.onSelect = onSelect;
		this.onCancel = onCancel;

		Refresh();
	}

	void Refresh()
	{
		// Presenters are empty here because every exit path runs HideAndClear, which clears them.
		itemsList.RemoveAllGroups(false, false);
		var categories = GetCategories();
		for (int i = 0; i < categories.Count; i++)
		{
			var cat = categories[i];
			// Group key is the category id and its order string is the list index, "0" for copied,
			// "1" for recent, "2" onward for categories.
			itemsList.SetGroup(cat.id, new ui.groups_list.Group(i.ToString(), cat.nameStr), false, false);
		}

		foreach (var cat in categories)
		{
			for (int i = 0; i < cat.Count; i++)
			{
				var stamp = cat.Get(i);
				var data = new StampSelectableToggleablePresenter.InitData(stamp, cat.id, i.ToString(), stampsPrefab);
				var presenter = new StampSelectableToggleablePresenter(data);
				// Flags are set against the current filter at once, so the no-matches label below
				// is right.
				presenter.isFiltered = !filter.PassFilter(presenter);
				presenter.OnClick += () => QuitWithSelected(presenter);
				presenters.Add(presenter);
			}
		}

		RefreshNoMatchesLabel();

		itemsList.FullRefresh(presenters);
		// No stamp is preselected, so the list always starts at the top.
		listBuilder.ScrollToTop();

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
		// With nothing toggled the default struct has null data, and Enter does nothing.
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
			// With no presenters the no-templates text shows; otherwise the label shows only if
			// all are filtered, e.g. 4 of 4 filtered shows it.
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

	void HandleCloseClick()
	{
		QuitWithCancel();
	}

	void QuitWithSelected(StampSelectableToggleablePresenter choise)
	{
		// A null presenter gives a null nullable and falls through to cancel; a non-null one is
		// wrapped by CreateNN and passed to onSelect.
		var nstamp = (choise != null) ? GeneralHelper.CreateNN(choise.creationData) : (NN<IStampDataForList>?)null;
		if (nstamp != null)
		{
			QuitWithSelected(nstamp.Value);
		}
		else
		{
			QuitWithCancel();
		}
	}

	void QuitWithCancel()
	{
		HideAndClear();
		// Both callbacks are cleared before invoking, so a callback that reopens the popup keeps
		// its new callbacks.
		var callbackRef = onCancel;
		onCancel = null;
		onSelect = null;
		callbackRef?.Invoke();
	}

	void QuitWithSelected(NN<IStampDataForList> choise)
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
		queue = new ConsumersQueueAll("GUI SelectStamp For Multi-stamp creation", true);
		queue.Register(itemsList);
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		// queue stays null until Start runs InitHotkeys; the input is consumed in full regardless.
		queue?.Consume(inputData);

		//  режет пропагацию все хоткеев
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		queue.Fill(log);
	}
}
