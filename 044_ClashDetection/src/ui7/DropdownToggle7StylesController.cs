/*
 * Picks the visual state of a dropdown toggle from its interactable, error, expanded and hover
 * inputs and applies it through the base style refresh. Each of those inputs calls RefreshState
 * when it changes. RefreshState re-checks all of them in a fixed priority order and then shows the
 * matching arrow image.
 */
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui7
{
	public class DropdownToggle7StylesController : UI7StyleControllerBase
	{
		[SerializeField] private DropdownToggle7 dropdownToggle7;
		[SerializeField] private InteractableBehaviour interactaleBehaviour;
		[SerializeField] private SimpleHover hoverableBehaviour;
		[SerializeField] private ErrorBehaviour errorBehaviour;

		[SerializeField] private DropdownToggle7StylesConfig stylesConfig;
		[SerializeField] private Image arrowUpImage;
		[SerializeField] private Image arrowDownImage;

		void Awake ()
		{
			dropdownToggle7.ViewRefreshed += RefreshState;
			interactaleBehaviour.InteractableChanged += _ => RefreshState();
			hoverableBehaviour.HoverBegin += RefreshState;
			hoverableBehaviour.HoverEnd += RefreshState;
			errorBehaviour.IsErrorChanged += _ => RefreshState();
		}

		protected override void OnValidate ()
		{
			// In the editor, re-applies the stored state so the arrow images and styles follow
			// inspector edits.
			GotoState(state);
		}

		protected override void RefreshState ()
		{
			// Priority runs: non-interactable with error, non-interactable, error, expanded,
			// hover, normal. For example, an interactable, expanded toggle with an error shows
			// Error, not Presed.
			if (!interactaleBehaviour.IsInteractable && errorBehaviour.IsError)
			{
				GotoState(StatesEnum.NonInteractable_WithError);
				return;
			}

			if (!interactaleBehaviour.IsInteractable)
			{
				GotoState(StatesEnum.NonInteractable);
				return;
			}

			if (errorBehaviour.IsError)
			{
				GotoState(StatesEnum.Error);
				return;
			}

			if (dropdownToggle7.IsExpanded)
			{
				GotoState(StatesEnum.Presed);
				return;
			}

			if (hoverableBehaviour.IsHover.Value)
			{
				GotoState(StatesEnum.Hover);
				return;
			}

			GotoState(StatesEnum.Normal);
		}

		private void GotoState (StatesEnum state)
		{
			this.state = state;

			// The up arrow shows only in Presed. The down arrow shows in every other state except
			// the two non-interactable ones, where neither arrow is shown.
			arrowUpImage.gameObject.SetActive(state == StatesEnum.Presed);
			arrowDownImage.gameObject.SetActive(state != StatesEnum.Presed && state != StatesEnum.NonInteractable && state != StatesEnum.NonInteractable_WithError);

			RefreshStyle();
		}
	}
}
