/*
 * Groups an object presenter and its toggle presenter into one drawable row, so both are created,
 * released, positioned and selected together. The parents list is paired by index with the
 * elements: the presenter is created under parents[0] and the toggle under parents[1]. The list
 * therefore needs at least two entries, and the parent argument of Create is not used.
 */
using System.Collections.Generic;
using aux;
using ralveto;
using vim;
using UnityEngine;
using ui6;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectMainPresenter : IDrawableCustomHeight
	{
    public event System.Action OnCreate;
		public bool IsSelected = false;

    public bool IsViewExist => presenter.IsViewExist;
    public bool isFiltered { get; set; }

		private List<IDrawableCustomHeight> elements;
		private List<Transform> parents;

		public IssueObjectPresenter presenter;
		private IssueObjectTogglePresenter toggle;
    /// <summary>
    /// Row height is 32 on tablets and 24 otherwise, the same values the two child presenters
    /// report.
    /// </summary>
    public float height
    {
      get{
        return RuntimePropertiesShared.IsTablet.Value?
          32:
          24;
      }
    }

    public bool IsBroken => presenter.IsBroken;
    public string DisplayName => presenter.displayName;
    
    public IssueObjectMainPresenter(IssueObjectPresenter presenter, IssueObjectTogglePresenter toggle, List<Transform> parents)
    {
      this.elements = new List<IDrawableCustomHeight>() { presenter, toggle };

      this.presenter = presenter;
      this.toggle = toggle;
      this.parents = parents;
    }

    public void Create(Transform parent)
    {
			for (int i = 0; i < this.elements.Count; i++)
			{
				this.elements[i].Create(this.parents[i]);
			}

      // OnCreate fires only after both child views have been created.
      this.OnCreate?.Invoke();
    }

    public void Release()
    {
			foreach (var el in this.elements)
				el.Release();
		}

    public void SetPosition(float x, float y)
		{
			// Both children receive the same coordinates, each within its own parent.
			foreach (var el in this.elements)
				el.SetPosition(x, y);
    }
    
		public void SetIsSelected(bool value)
		{
			// Keeps the row-level flag and both children in the same state.
			this.IsSelected = value;
			this.presenter.SetIsSelected(value);
			this.toggle.SetIsSelected(value);
		}
	}
}
