/*
 * iGUI variant of the appearance set picker, offering single selection that closes on the first
 * click. Open stores the callback and shared-set option, clears the filter and rebuilds the
 * presenters, preselecting the last used set or, failing that, the home set. Clicking a presenter
 * stores it in the selection holder, passes its set to the callback and hides the picker.
 */
using aux;
using AppProfiler;
using iGUI;
using System;
using System.Collections.Generic;
using ui;
using ui.common;
using ui6;
using UnityEngine;
using vim;
#nullable enable
public class AppearanceSetPickerIGUI : MonoBehaviour
{
	[SerializeField]
	private Area thisContainer;
	[SerializeField]
	private Element buttonCancel;
	[SerializeField]
	private CustomHeightListBuilder listBuilder;
	[SerializeField]
	private AppSetPicker.SetElementIGUI setElementPrefab;
	[SerializeField]
	private SimpleFilterViewImpl filterView;
	private readonly List<AppSetPicker.SetPresenterIGUI> presenters = new List<AppSetPicker.SetPresenterIGUI>();
	/// <summary>
	/// Holds the selected presenter. It is reset to null on each LoadSets and read by the click
	/// handler to get the chosen set.
	/// </summary>
	private readonly SelectionHolder<AppSetPicker.SetPresenterIGUI> selection = new SelectionHolder<AppSetPicker.SetPresenterIGUI>();
	private readonly FilterImpl<string> filter = new FilterImpl<string>();
	private EventedProperty<bool> VisibleProp = null!;
	private bool canSelectSharedSetWithoutRights;
	private Action<AppearSet>? onSetSelected;
	public static AppearanceSetPickerIGUI Instance => Singleton<AppearanceSetPickerIGUI>.Instance;
	private void Awake()
	{
		thisContainer.clickCallback += delegate
		{
		};
		VisibleProp = new EventedProperty<bool>(false);
		iGUIHelper.RegisterIGUIMsg((IGetEventedProperty<bool>)VisibleProp);
		buttonCancel.clickCallback += Hide;
		ElementsHolderCustom<AppSetPicker.SetPresenterIGUI> holder = new ElementsHolderCustom<AppSetPicker.SetPresenterIGUI>(presenters);
		listBuilder.LinkList(holder);
		filter.OnFilterChanged += RefreshFilter;
		filter.ConnectRequest(new StringFilterRequest(filterView));
	}
	public void Open(bool canSelectSharedSetWithoutRights, Action<AppearSet> callback)
	{
		this.canSelectSharedSetWithoutRights = canSelectSharedSetWithoutRights;
		onSetSelected = callback;
		filterView.Clear();
		LoadSets();
		SetIsVisible(value: true);
	}
	private void RefreshFilter()
	{
		// A missing text field counts the same as empty text, so every presenter is shown.
		if (filterView.TextField == null || string.IsNullOrEmpty(filterView.TextField!.Value))
		{
			presenters.ForEach(delegate(AppSetPicker.SetPresenterIGUI p)
			{
				p.SetIsFiltered(false);
			});
		}
		else
		{
			presenters.ForEach(delegate(AppSetPicker.SetPresenterIGUI p)
			{
				p.SetIsFiltered(!filter.PassFilter(p.Name));
			});
		}
		listBuilder.SetDirty();
	}
	private void Hide()
	{
		SetIsVisible(value: false);
	}
	private void LoadSets()
	{
		presenters.ForEach(delegate(AppSetPicker.SetPresenterIGUI p)
		{
			p.Release();
		});
		presenters.Clear();
		// Selection is cleared along with the presenters, so it does not keep pointing at a
		// released presenter.
		selection.Set(null);
		List<AppearSet> list = HelperV5.LoadSortedAppearSetsList();
		AppearSet? homeSet = AppearanceTemplatesManager.Instance.HomeSet;
		// Preselection target is LastUsedSet when non-null, otherwise HomeSet.
		AppearSet appearSet = AppearanceTemplatesManager.Instance.LastUsedSet ?? homeSet;
		foreach (AppearSet item in list)
		{
			AppSetPicker.SetPresenterIGUI setPresenterIGUI = SpawnPresenter(item);
			// Called for every item, so each presenter's home flag is set explicitly to true or
			// false.
			setPresenterIGUI.SetIsHome(item == homeSet);
			if (item == appearSet)
			{
				SelectPresenter(setPresenterIGUI);
			}
		}
		listBuilder.SetDirty();
	}
	private AppSetPicker.SetPresenterIGUI SpawnPresenter(AppearSet data)
	{
		AppSetPicker.SetPresenterIGUI setPresenterIGUI = new AppSetPicker.SetPresenterIGUI(data, setElementPrefab);
		setPresenterIGUI.OnClick += delegate
		{
			Presenter_OnClickHandler(setPresenterIGUI);
		};
		presenters.Add(setPresenterIGUI);
		// Non-shared sets are always interactable. Shared ones need edit rights or the caller's
		// override.
		bool isInteractable = !setPresenterIGUI.IsShared || (AppearanceTemplatesController.CanChangeSharedAppearanceSets || canSelectSharedSetWithoutRights);
		setPresenterIGUI.SetIsInteractable(isInteractable);
		return setPresenterIGUI;
	}
	private void Presenter_OnClickHandler(AppSetPicker.SetPresenterIGUI presenter)
	{
		SelectPresenter(presenter);
		// The chosen set is read back from the selection holder that SelectPresenter just filled.
		// It is then sent to the callback, and the picker hides.
		if (presenter != null)
		{
			onSetSelected?.Invoke(selection.current.AppSet);
			Hide();
		}
	}
	private void SelectPresenter(AppSetPicker.SetPresenterIGUI presenter)
	{
		selection.Set(presenter);
	}
	private void SetIsVisible(bool value)
	{
		((iGUIElement)thisContainer).enabled = value;
		listBuilder.IsActive = value;
		VisibleProp.Value = value;
	}
}
