/*
 * Presenter for one sorting rule row in a custom-height list. It holds the condition and a prefab,
 * spawns a pooled view in Create and returns it to the pool in Release. It is subscribed to the
 * view's toggle and remove events only while that view exists. Toggling replaces Rule with a copy
 * whose ascending flag is flipped, and the drag hit tests return false while no view is spawned.
 */
using ui6;
using UnityEngine;

public class SheetSortingRulePresenter : ui6.IDrawableCustomHeight
{
	public Gallery2DSortingCondition Rule;
	private SheetSortingRuleView viewPrefab;
	private SheetSortingRuleView view;
	public bool IsViewExist { get { return view != null; } }

	public event System.Action OnButtonRemoveClicked;

	public bool isFiltered { get; set; }

	public RectTransform RectTransform
	{
		get
		{
			if (view == null)
			{
				return null;
			}
			return view.RectTransform;
		}
	}

	/// <summary>
	/// Every row reports the same fixed height to the list layout.
	/// </summary>
	public float height
	{
		get
		{
			return 33f;
		}
	}


	public SheetSortingRulePresenter(Gallery2DSortingCondition rule, SheetSortingRuleView prefab)
	{
		Rule = rule;
		viewPrefab = prefab;
	}

	public void Create(Transform parent)
	{
		// Calling Create again keeps the existing view and does not subscribe twice.
		if(!IsViewExist)
		{
			view = ElementsPool.Spawn<SheetSortingRuleView>(viewPrefab, parent);
			RefreshView();
			Subscribe();
		}
	}

	public void Release()
	{
		if(IsViewExist)
		{
			// Unsubscribing before returning the view to the pool stops a reused view from calling
			// back into this presenter.
			Unsubscribe();
			ElementsPool.Release(view);
			view = null;
		}
	}

	void RefreshView()
	{
		if(IsViewExist)
		{
			// Clears any drop line left on a pooled view before showing the rule.
			view.RefreshDropLine(SheetSortingRuleView.eDropPosition.None);
			view.Refresh(Rule);
		}
	}

	void Subscribe()
	{
		if(IsViewExist)
		{
			view.OnToggleAscendingClicked += HandleToggleAscending;
			view.OnRemoveClicked += OnButtonRemoveClickHandler;
		}
	}

	void Unsubscribe()
	{
		if(IsViewExist)
		{
			view.OnToggleAscendingClicked -= HandleToggleAscending;
			view.OnRemoveClicked -= OnButtonRemoveClickHandler;
		}
	}

	void HandleToggleAscending()
	{
		// A new condition is built instead of editing the old one, and the popup reads Rule when
		// it closes, so the result carries the flipped flag.
		Rule = new Gallery2DSortingCondition(Rule.parameter, !Rule.accending);
		RefreshView();
	}

	void OnButtonRemoveClickHandler()
	{
		if (OnButtonRemoveClicked != null)
		{
			OnButtonRemoveClicked();
		}
	}

	public void SetPosition(float x, float y)
	{
		// Unlike the other members this does not check for a view, so it works only after Create
		// and before Release.
		view.SetPosition(x, y);
	}

	public void SetDropPosition(SheetSortingRuleView.eDropPosition pos)
	{
		if(IsViewExist)
		{
			view.RefreshDropLine(pos);
		}
	}
		
	public bool IsDragStartHandled(Vector2 mouse)
	{
		return IsViewExist && view.IsDragStartHandled(mouse);
	}

	public bool IsDragHandler(Vector2 mouse)
	{
		return IsViewExist && view.IsDragHandled(mouse);
	}

	public bool IsHoverHandled(Vector2 mouse)
	{
		// Hover uses the drag-handle area, the same one as drag start, not the whole row.
		return IsViewExist && view.IsDragStartHandled(mouse);
	}

	public bool IsMouseYHigher(Vector2 mouse)
	{
		return IsViewExist && view.IsMouseYHigher(mouse);
	}
}
