/*
 * iGUI row view for one set. It forwards the multi-state button's click as OnClick and shows up to
 * three status icons. It keeps the name's right padding equal to the width those icons take, so
 * the text ends before them. Each icon setter takes a refreshLayout flag, so a caller that changes
 * several icons can skip the per-icon relayout and call RefreshLayout once.
 */
using System;
using ui6;
using UnityEngine;
using ui;
using ui.common;
using iGUI;



namespace AppSetPicker
{
	public class SetElementIGUI : BaseViewIGUI
	{
        [SerializeField] MultistateButton textName = default;
		[SerializeField] MultistateButton multiStateButton = default;

        
        [SerializeField] Area statusIconsHolder=default;
        [SerializeField] Element iconBroken = default;
        [SerializeField] Element iconShared = default;
        [SerializeField] Element iconHome = default;
        public event Action OnClick;


        void Awake()
		{
            multiStateButton.clickCallback += () => OnClick?.Invoke();
            thisContainer.setHeight(HelperV5.UIElementHeight);
        }

        public void SetName(string name)
        {
            textName.Title = name;
        }

        public void SetIsSelected(bool value)
        {
            int selectedIndex = value ? 1 : 0;
            multiStateButton.CurrentState = selectedIndex;
            // The name element takes the button's state index, so its styling follows the
            // selection.
            textName.CurrentState = selectedIndex;
        }

        public void SetIsBroken(bool value, bool refreshLayout)
        {
            iconBroken.enabled = value;
            if (refreshLayout)
            {
                RefreshLayout();
            }
        }

        public void SetIsShared(bool value, bool refreshLayout)
        {
            iconShared.enabled = value;
            if (refreshLayout)
            {
                RefreshLayout();
            }
        }

        public void SetIsHome(bool value, bool refreshLayout)
        {
            iconHome.enabled =value;
			if (refreshLayout)
			{
				RefreshLayout();
			}
		}

        public void SetInteractable(bool value)
        {
            multiStateButton.Interactable = value;
        }

        public void RefreshLayout()
        {
			// Example: with the broken and home icons enabled, each 16 wide, item margins of 4
			// horizontal and holder padding of 6 horizontal, iconsWidth is 16+4+16+4+6 = 46. With
			// no icons it stays 0 and the holder padding is not added.
			var textMargRight = textName.Style.padding.right;

			var iconsWidth = 0;

			if (iconBroken.enabled)
			{
				iconsWidth += (int)iconBroken.rect.width;
				iconsWidth += statusIconsHolder.itemsMargin.horizontal;
			}

			if (iconShared.enabled)
			{
				iconsWidth += (int)iconShared.rect.width;
				iconsWidth += statusIconsHolder.itemsMargin.horizontal;
			}

            if (iconHome.enabled)
            {
				iconsWidth += (int)iconHome.rect.width;
				iconsWidth += statusIconsHolder.itemsMargin.horizontal;
			}

            if (iconBroken.enabled || iconShared.enabled || iconHome.enabled)
            {
				iconsWidth += statusIconsHolder.padding.horizontal;
			}

			// The padding is rewritten only when it differs, so repeated calls with unchanged
			// icons do no restyling.
			if (!Mathf.Approximately(textMargRight, iconsWidth))
			{
				var defaultMargins = textName.Style.padding;

				// A new RectOffset keeps the left, top and bottom padding and replaces only the
				// right padding.
				var newMargins = new RectOffset(defaultMargins.left, iconsWidth, defaultMargins.top, defaultMargins.bottom);
				textName.Style.padding = newMargins;
				textName.refreshStyle();
				//refresh the button area
				multiStateButton.refreshRect();
				// The visible text is recomputed last, after the style and the button rect have
				// been updated.
				textName.RefreshVisibleText();
			}
		}
	}
}
