/*
 * Model for one tag cell in an editable grid, holding its text, selection state and input state.
 * Each change that alters state pushes the model into the bound view through RefreshView. The
 * view's rename result is passed on as OnInputFinished and its button clicks as Click. Models sort
 * by their text.
 */
using System;
using aux;

public class GridEditTagModel : ViewModelBase<GridEditTagView>, IComparable<GridEditTagModel>, UIHelperShared.IExist
{
	public bool isExist { get; set; }

	bool _isFiltered;
	/// <summary>
	/// A tag counts as filtered when the filter flag is set or it is force-hidden; setting
	/// isFiltered only writes the filter flag, so a force-hide survives filter updates.
	/// </summary>
	public override bool isFiltered { get { return _isFiltered || _forceHide; } set { _isFiltered = value; } }

	bool _forceHide = false;

	public void SetForceHide(bool forceHide)
	{
		_forceHide = forceHide;
	}

	public string str { get; private set; }
	public bool isSelected { get; private set; }


	public InputState inputState { get; private set; }

	public bool isCreateMode { get; private set; }

	public event Action<string> OnInputFinished;

	/// <summary>
	/// Starting with an empty handler lets RefreshView's listener invoke Click without a null
	/// check.
	/// </summary>
	public event Action Click = () => { };

	public GridEditTagModel(string str, bool selected)
	{
		isSelected = selected;
		this.str = str;
		RefreshView();
	}

	public void UpdateName(string str)
	{
		this.str = str;
		RefreshView();
	}

	public void ToggleInputField(InputState state)
	{
		if (inputState != state)
		{
			inputState = state;
			RefreshView();
		}
	}

	public void ToggleSelected(bool select)
	{
		if (isSelected != select)
		{
			isSelected = select;
			RefreshView();
		}
	}

	protected override void RefreshView()
	{
		if (View != null)
		{
			// Clearing the view's events before subscribing again keeps repeated refreshes from
			// stacking duplicate listeners on the same view.
			View.ResetEvents();
			View.Refresh(this);
			View.btn.onClick.AddListener(() => { Click(); });
			View.OnRenameFinished += View_OnRenameFinished;
		}
	}

	void View_OnRenameFinished(string str)
	{
		if (OnInputFinished != null)
		{
			OnInputFinished(str);
		}
	}

	public int CompareTo(GridEditTagModel other)
	{
		return this.str.CompareTo(other.str);
	}

	public enum InputState
	{
		None,
		Rename,
		Create
	}
}
