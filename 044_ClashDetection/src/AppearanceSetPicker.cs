/*
 * Shows a list of appearance sets and reports the user's choice through a callback. Open stores
 * the callback and options, rebuilds one presenter per sorted set, makes the canvas visible, and
 * then installs a single-select or multi-select mode object that owns the selection rules.
 * Presenter clicks, toggle clicks, the OK button and keyboard input are all routed to the current
 * mode. When that mode raises its end-selection event, the picker wraps the sets in a
 * SelectionResult, invokes the callback and hides. Awake must run before Open, because it wires
 * the buttons, filter, list holder and hotkeys.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using ui;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
#nullable enable
public class AppearanceSetPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer, input2.IConsumer
{
	/// <summary>
	/// Result passed to the Open callback. IsOk is set only by the constructor, so a default value
	/// reads as not confirmed, with null Sets.
	/// </summary>
	public struct SelectionResult
	{
		public bool IsOk;
		public List<AppearSet>? Sets;
		public SelectionResult(List<AppearSet> sets)
		{
			Sets = sets;
			IsOk = true;
		}
	}
	[SerializeField]
	private Canvas canvas;
	[SerializeField]
	private Button buttonOk;
	[SerializeField]
	private Button buttonCancel;
	[SerializeField]
	private CustomHeightListBuilder listBuilder;
	[SerializeField]
	private AppSetPicker.SetElement setElementPrefab;
	[SerializeField]
	private SimpleFilterViewImpl5 filterView;
	[SerializeField]
	private GUIGesturesHandler5 gestureHandler;
	/// <summary>
	/// Holds one presenter per loaded set. The list builder holder and each mode receive this same
	/// list instance, so LoadSets clears and refills it rather than replacing it.
	/// </summary>
	private readonly List<AppSetPicker.SetPresenter> presenters = new List<AppSetPicker.SetPresenter>();
	private readonly FilterImpl<string> filter = new FilterImpl<string>();
	private EventedProperty<bool> VisibleProp = null!;
	/// <summary>
	/// Starts false, so OK is disabled until something sets it. The multi-select mode receives this
	/// property, and Awake mirrors it into buttonOk.interactable.
	/// </summary>
	private EventedProperty<bool> buttonOkInteractable = new EventedProperty<bool>(false);
	/// <summary>
	/// Read by SpawnPresenter, so Open must assign it before LoadSets runs.
	/// </summary>
	private bool canSelectSharedSetWithoutRights;
	private Action<SelectionResult>? onSetSelected;
	private AppSetPicker.IMode? currentMode;
	private bool isMultiselectEnabled;
	private List<TriggerData> triggers = null!;
	public static AppearanceSetPicker Instance => Singleton<AppearanceSetPicker>.Instance;
	public bool IsActive => canvas.enabled;
	public event Action? OnInteracted;
	private void Awake()
	{
		VisibleProp = new EventedProperty<bool>(false);
		iGUIHelper.RegisterUI5Msg((IGetEventedProperty<bool>)VisibleProp);
		buttonOk.onClick.AddListener(ButtonOkClickHandler);
		buttonCancel.onClick.AddListener(Hide);
		ElementsHolderCustom<AppSetPicker.SetPresenter> holder = new ElementsHolderCustom<AppSetPicker.SetPresenter>(presenters);
		listBuilder.LinkList(holder);
		LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.High);
		filter.OnFilterChanged += RefreshFilter;
		filter.ConnectRequest(new StringFilterRequest5(filterView));
		// Links the property to the OK button, so changes made by a mode show up on the button.
		TypeHelperShared.SetHandlerAndCall(buttonOkInteractable, delegate(bool value)
		{
			buttonOk.interactable = value;
		});
		LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
		InitHotkeys();
	}
	public void Open(bool canSelectSharedSetWithoutRights, Action<SelectionResult> callback, bool enableMultiselect = false)
	{
		// Both options are stored before LoadSets, because SpawnPresenter reads them while
		// building each presenter.
		isMultiselectEnabled = enableMultiselect;
		this.canSelectSharedSetWithoutRights = canSelectSharedSetWithoutRights;
		onSetSelected = callback;
		filterView.Clear();
		LoadSets();
		SetIsVisible(value: true);
		// The mode is created after LoadSets because both mode constructors take the already
		// filled presenter list.
		if (enableMultiselect)
		{
			EnterToMultipleSelectionMode();
		}
		else
		{
			EnterToSingleSelectionMode();
		}
		this.OnInteracted?.Invoke();
	}
	public IGestureHandler GetBlocker()
	{
		return gestureHandler;
	}
	private void RefreshFilter()
	{
		// Empty filter text unhides every presenter. Otherwise a presenter is hidden exactly when
		// PassFilter rejects its Name, so a rejected name gives SetIsFiltered(true).
		if (filterView.IsNullOrEmpty)
		{
			presenters.ForEach(delegate(AppSetPicker.SetPresenter p)
			{
				p.SetIsFiltered(false);
			});
		}
		else
		{
			presenters.ForEach(delegate(AppSetPicker.SetPresenter p)
			{
				p.SetIsFiltered(!filter.PassFilter(p.Name));
			});
		}
		// Marks the list so it is rebuilt with the new filter flags.
		listBuilder.SetDirty();
	}
	private void ButtonOkClickHandler()
	{
		currentMode?.ButtonOkClickHandler();
	}
	private void Hide()
	{
		SetIsVisible(value: false);
	}
	private void LoadSets()
	{
		// Old presenters are released before the list is cleared, so their elements are freed
		// before new ones are spawned.
		presenters.ForEach(delegate(AppSetPicker.SetPresenter p)
		{
			p.Release();
		});
		presenters.Clear();
		AppearSet? homeSet = AppearanceTemplatesManager.Instance.HomeSet;
		foreach (AppearSet item in HelperV5.LoadSortedAppearSetsList())
		{
			AppSetPicker.SetPresenter setPresenter = SpawnPresenter(item);
			// Reference comparison, so only the set object that is the manager's current HomeSet
			// gets the home marker.
			if (homeSet == item)
			{
				setPresenter.SetIsHome(true);
			}
		}
		listBuilder.SetDirty();
	}
	private AppSetPicker.SetPresenter SpawnPresenter(AppearSet data)
	{
		AppSetPicker.SetPresenter setPresenter = new AppSetPicker.SetPresenter(data, setElementPrefab, isMultiselectEnabled);
		setPresenter.OnClick += delegate
		{
			Presenter_OnClickHandler(setPresenter);
		};
		setPresenter.OnToggleClicked += delegate
		{
			currentMode?.PresenterToggleClicked(setPresenter);
		};
		presenters.Add(setPresenter);
		// A non-shared set is always interactable. A shared set is interactable only if the user
		// may change shared sets or the caller allowed shared selection without rights. For
		// example, IsShared true, CanChange false and flag false gives false.
		bool isInteractable = !setPresenter.IsShared || (AppearanceTemplatesController.CanChangeSharedAppearanceSets || canSelectSharedSetWithoutRights);
		setPresenter.SetIsInteractable(isInteractable);
		return setPresenter;
	}
	private void Presenter_OnClickHandler(AppSetPicker.SetPresenter presenter)
	{
		currentMode?.PresenterClicked(presenter);
	}
	private void SetIsVisible(bool value)
	{
		canvas.enabled = value;
		listBuilder.IsActive = value;
		VisibleProp.Value = value;
		HelperV5.HackRefreshCanvasPixelPerfect(base.gameObject);
	}
	private void EnterToSingleSelectionMode()
	{
		AppSetPicker.SingleSelectMode mode = new AppSetPicker.SingleSelectMode(presenters);
		ApplyMode(mode);
	}
	private void EnterToMultipleSelectionMode()
	{
		AppSetPicker.MultipleSelectMode mode = new AppSetPicker.MultipleSelectMode(presenters, buttonOkInteractable, delegate(AppSetPicker.SetPresenter presenter)
		{
			listBuilder.FocusOnElem(presenter);
		});
		ApplyMode(mode);
	}
	/// <summary>
	/// The old mode is deactivated before it is replaced. With null, only deactivation happens, and
	/// the OK button and subscriptions are left as they were.
	/// </summary>
	private void ApplyMode(AppSetPicker.IMode? mode)
	{
		currentMode?.Deactivate();
		currentMode = mode;
		if (mode != null)
		{
			mode!.Activate();
			((Component)buttonOk).gameObject.SetActive(mode!.CanEndWithOkButton);
			mode!.OnEndSelectionRequested += ModeEndSelectionRequestHandler;
		}
	}
	/// <summary>
	/// The callback runs before Hide, while the picker is still visible. The sets are passed
	/// through as given, including null.
	/// </summary>
	private void ModeEndSelectionRequestHandler(List<AppearSet>? sets)
	{
		onSetSelected?.Invoke(new SelectionResult(sets));
		Hide();
	}
	private void InitHotkeys()
	{
		AppearanceSetPicker appearanceSetPicker = this;
		List<TriggerData> list = new List<TriggerData>();
		// Return triggers the OK button and Escape triggers Cancel, through the same handlers as
		// clicks. Consume checks this list on each input.
		list.Add(UIHelperShared.Generate(buttonOk, new HotKeyConfig(KeyCode.Return)));
		list.Add(UIHelperShared.Generate(buttonCancel, new HotKeyConfig(KeyCode.Escape)));
		appearanceSetPicker.triggers = list;
	}
	public void Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		// currentMode is set on the first Open, so input that arrives before any Open is not
		// passed to a mode.
		currentMode?.Consume(inputData);
	}
	public void Fill(Input2Log log)
	{
	}
}
