/*
 * Holds the state of one stamp entry in a list (its data, layout mode, view mode, multi-select
 * flag and toggled flag) and pushes all of it into a StampTypeView on each change. The constructor
 * copies the create-data bag. Each Refresh*, ToggleMultiSelect and Toggle setter stores its value
 * and then calls RefreshView. Input events from the view are re-raised as this presenter's own
 * events, so callers never bind to the view directly.
 */
using ui6;
using UnityEngine.EventSystems;

/// <summary>
/// Bundle of constructor arguments; the presenter copies each field once and keeps no reference to
/// the bag.
/// </summary>
public class StampTypePresenterCreateData<STAMP_DATA> where STAMP_DATA : IStampDataForList
{
	public STAMP_DATA stampData;
	public StampListMode layoutMode;
	public StampTypeView prefab;
	public ManageStampsUI.ViewMode viewMode;
	public bool isMultiSelected;
}

public abstract class StampTypePresenter<STAMP_DATA> : Presenter<StampTypeView>, IStampListElement where STAMP_DATA : IStampDataForList
{
	public STAMP_DATA stamp { get; private set; }
	
	private StampListMode layoutMode;
	private bool isMultiSelected;
	private ManageStampsUI.ViewMode viewMode;
	public bool isExist { get; set; }
	public int Order { get; set; }

	/// <summary>
	/// Subclasses decide which presets back this entry.
	/// </summary>
	public abstract vim.MarkerPreset TryGetCategoryData();
	public abstract vim.MarkerPreset TryGetStampData();

	public event System.Action OnClick;
	public event System.Action OnMultiselectClick;
	public event System.Action<PointerEventData> OnPointerDownWasOccurred;
	public event System.Action<PointerEventData> OnPointerUpWasOccurred;
	public event System.Action OnDropWasOccurred;
	public event System.Action OnReadyToDropWasOccurred;
	public event System.Action OnBrokenClick;
	
	/// <summary>
	/// Reads through the current stamp, so it changes after RefreshData swaps the data.
	/// </summary>
	public string id => stamp.id;

	public StampTypePresenter(StampTypePresenterCreateData<STAMP_DATA> createData) : base(createData.prefab)
	{
		stamp = createData.stampData;
		layoutMode = createData.layoutMode;
		isMultiSelected = createData.isMultiSelected;
		viewMode = createData.viewMode;
	}

	public bool IsMultiSelected => isMultiSelected;

	public void RefreshData(STAMP_DATA stamp)
	{
		this.stamp = stamp;
		RefreshView();
	}

	public void RefreshMode(StampListMode mode)
	{
		this.layoutMode = mode;
		RefreshView();
	}

	public void RefreshViewMode(ManageStampsUI.ViewMode viewMode)
	{
		this.viewMode = viewMode;
		RefreshView();
	}

	public void ToggleMultiSelect(bool isMultiSelected)
	{
		this.isMultiSelected = isMultiSelected;
		RefreshView();
	}

	public void Toggle(bool on)
	{
		IsToggled = on;
		RefreshView();
	}

	public bool IsToggled { get; private set; }

	/// <summary>
	/// Draws only while a view is attached; values set earlier are kept in the fields and used on
	/// the next refresh that finds a view.
	/// </summary>
	protected override void RefreshView()
	{
		if (IsViewExist)
		{
			View.Refresh(layoutMode, stamp, IsToggled, viewMode, isMultiSelected, CheckNeedShowBroken());
		}
	}

	/// <summary>
	/// Base entries never show the broken state; subclasses override this to turn it on, and its
	/// result is read on every refresh.
	/// </summary>
	protected virtual bool CheckNeedShowBroken()
	{
		return false;
	}

	/// <summary>
	/// Each handler here must be removed in UnsubscribeFromView, or a reused view would fire it
	/// again.
	/// </summary>
	protected override void SubscribeForView()
	{
		View.OnClick += View_OnClick;
		View.OnMultiselectClick += View_OnMultiselectClick;
		View.OnPointerDownWasOccurred += FireOnPointerDownWasOccurred;
		View.OnPointerUpWasOccurred += FireOnPointerUpWasOccurred;
		View.OnDrop += FireOnDropWasOccurred;
		View.OnReadyToDrop += FireOnReadyToDropWasOccurred;
		View.OnBrokenClick += FireOnBrokenClick;
	}

	protected override void UnsubscribeFromView()
	{
		View.OnClick -= View_OnClick;
		View.OnMultiselectClick -= View_OnMultiselectClick;
		View.OnPointerDownWasOccurred -= FireOnPointerDownWasOccurred;
		View.OnPointerUpWasOccurred -= FireOnPointerUpWasOccurred;
		View.OnDrop -= FireOnDropWasOccurred;
		View.OnReadyToDrop -= FireOnReadyToDropWasOccurred;
		View.OnBrokenClick -= FireOnBrokenClick;
	}

	private void View_OnMultiselectClick()
	{
		OnMultiselectClick?.Invoke();
	}

	/// <summary>
	/// Click is routed through FireClick, so OnClick has a single raising point.
	/// </summary>
	private void View_OnClick()
	{
		FireClick();
	}

	private void FireClick()
	{
		OnClick?.Invoke();
	}

	private void FireOnPointerDownWasOccurred(PointerEventData eventData)
	{
		OnPointerDownWasOccurred?.Invoke(eventData);
	}

	private void FireOnPointerUpWasOccurred(PointerEventData eventData)
	{
		OnPointerUpWasOccurred?.Invoke(eventData);
	}

	private void FireOnDropWasOccurred()
	{
		OnDropWasOccurred?.Invoke();
	}

	private void FireOnReadyToDropWasOccurred()
	{
		OnReadyToDropWasOccurred?.Invoke();
	}
	
	private void FireOnBrokenClick()
	{
		OnBrokenClick?.Invoke();
	}
}
