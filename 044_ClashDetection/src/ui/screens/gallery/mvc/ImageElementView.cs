/*
 * View for an image item that passes clicks on its selection button on as OnSelectWasClicked and
 * draws the model's VisualState flags. In selection mode the button is enabled only for selectable
 * items; outside that mode only the highlight shows, on the holder.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;
using Element = ui.common.Element;

namespace ui.screens.gallery.mvc
{
	[DAMkitAttribute]
	public class ImageElementView : GalleryElementView
	{
		[DAMkit(true)]
		[SerializeField] private MultistateButton selectionElement;

		public event Action OnSelectWasClicked;

		protected override void Awake()
		{
			base.Awake();

			selectionElement.clickCallback += () => OnSelectWasClicked?.Invoke();
		}

		public override void Reset()
		{
			base.Reset();

			selectionElement.enabled = false;

			selectionElement.CurrentState = 0;

			// Clearing the subscribers stops handlers added by an earlier Spawn from firing once
			// the view has been reset.
			OnSelectWasClicked = null;
		}

		public override void Refresh(GalleryElementModel.VisualStateEnum state)
		{
			if (state.HasInt(GalleryElementModel.VisualStateEnum.InSelecionMode))
			{
				var isSelectable = state.HasInt(GalleryElementModel.VisualStateEnum.Selectable);
				// Selected counts only for selectable items, so a Selected flag on an unselectable
				// item still draws as unselected.
				var isSelected = isSelectable && state.HasInt(GalleryElementModel.VisualStateEnum.Selected);

				ActivateSelectionMode(isSelectable, isSelected);
			}
			else
			{
				ActivateNormalMode(state.HasInt(GalleryElementModel.VisualStateEnum.Highlighted));
			}
		}

		private void ActivateNormalMode(bool highlighted)
		{
			selectionElement.setEnabled(false);

			Holder.CurrentState = highlighted ? 1 : 0;
		}

		private void ActivateSelectionMode(bool isSelectable, bool isSelected)
		{
			selectionElement.setEnabled(isSelectable);
			selectionElement.CurrentState = isSelected ? 1 : 0;

			Holder.CurrentState = isSelected ? 1 : 0;
		}
	}
}
