/*
 * Presents one named selection from an issue marker as a row. The row uses the selection's first
 * entity, or is marked broken when the selection has no entities, and its display name is built
 * from the scene tree. When a view exists, the presenter pushes the name, selection, broken state,
 * height and a lazily loaded icon into it and forwards its click and double-click events. The row
 * width is measured from the view and cached.
 */
using System;
using aux;
using static ralveto.Project.Props5;
using UnityEngine;
using ui6;
using vim;

namespace ui.screens.modes.SelectedByIssue
{
  public class IssueObjectPresenter : Presenter<IssueObjectElement>, ui6.IDrawableCustomHeight
	{
		private float lastWidth;

		private UnityEngine.Sprite cachedIcon;
		private EntityID entity;

    public event Action OnClick;
    public event Action OnDoubleClick;

    public string displayName { get; private set; } = string.Empty;
    public float height
    {
      get{
        return RuntimePropertiesShared.IsTablet.Value?
          32:
          24;
      }
    }

		public bool IsSelected { get; private set; }
		public bool IsBroken { get; private set; }
    public Marker.SelectionName selectionName { get; private set; }

		private Sprite objectIcon
		{
			get
			{
				if (this.cachedIcon == null)
				{
					// The icon is loaded on first use and then reused. A null result is fetched
					// again on the next access.
					this.cachedIcon = HelperV5.GetIconForEntity(this.entity, true);
				}
				return this.cachedIcon;
			}
		}

		public IssueObjectPresenter(IssueObjectElement prefab, Marker.SelectionName selectionName) : base(prefab) 
		{
			this.selectionName = selectionName;
      // A null Entities list and an empty one both produce a broken row with an empty entity.
      if(selectionName.Entities?.Count > 0)
      {
			  this.entity = selectionName.Entities[0];
			  this.IsBroken = false;
      }
      else
      {
        this.entity = EntityID.Empty;
			  this.IsBroken = true;
      }

			RefreshDisplayName();
		}

		private void RefreshDisplayName()
		{
			displayName = null;

			if (!entity.IsEmpty)
			{
				// When SceneBuilder.Instance is null, the name is null and falls through to the
				// combined format below.
				var evvirelName = SceneBuilder.Instance?.TreeModel.GetEvvirelName(entity, "Unknown");
				// A matching tree name is shown as is. A differing one becomes, for example, "Wall
				// A (<UserText.Old>: Wall B)", with the current tree name first and the stored
				// name second.
				if (evvirelName == selectionName.Name)
				{
					displayName = evvirelName;
				}
				else
				{
					displayName = $"{evvirelName} ({UserText.Old}: {selectionName.Name})";
				}
			}
			else
			{
				displayName = selectionName.Name;
			}
			
			// This guarantees displayName is never null, even when selectionName.Name is null.
			displayName = displayName ?? "";
		}

		protected override void RefreshView()
		{
			View.SetName(this.displayName);
			View.SetIsSelected(IsSelected);
			View.SetIsBroken(IsBroken);
			View.SetHeight(height);
			
			// A broken row shows only the broken icon, so loading an icon for it is skipped.
			if (!IsBroken)
				View.SetIcon(this.objectIcon);
		}

		protected override void SubscribeForView()
		{
			if (this.IsViewExist)
			{
				View.OnClick += OnClick_Handler;
				View.OnDoubleClick += OnDoubleClick_Handler;
			}
		}

		protected override void UnsubscribeFromView()
		{
			if (this.IsViewExist)
			{
				View.OnClick -= OnClick_Handler;
				View.OnDoubleClick -= OnDoubleClick_Handler;
			}
		}

		private void OnDoubleClick_Handler()
		{
			this.OnDoubleClick?.Invoke();
		}

		private void OnClick_Handler()
		{
			this.OnClick?.Invoke();
		}

		public void SetIsSelected(bool value)
		{
			this.IsSelected = value;
			// Without a view, the state is only stored, and RefreshView applies it later.
			if (this.IsViewExist)
				View.SetIsSelected(value);
    }

		public float GetWidth()
		{
			// A value of 0 means not yet measured. If the view measures as 0, it is measured again
			// on the next call.
			if (this.lastWidth == 0 && this.IsViewExist)
				this.lastWidth = this.View.GetWidth();

			return this.lastWidth;
		}
	}
}
