/*
 * Renders one filter category header from its model: title toggle, position and order, an optional
 * top line, a selected-values count and a clear button. Header clicks raise OnExpanded and the
 * clear button raises OnClear. Which of the count badge and the clear button is visible depends on
 * the toggle state and on whether the count text is empty.
 */
namespace ui.screens.gallery
{
	using System;
	using UnityEngine;
	using iGUI;
	using ui.common;

	[RequireComponent(typeof(iGUIElement))]
	public sealed class CategoryOfFilterView : MonoBehaviour
	{
		public const float Height = 48;

		[SerializeField]
		private ToggleButton title;

		[SerializeField]
		private Area header1;

		[SerializeField]
		private Area header2;

		[SerializeField]
		private iGUIElement topLine;

		[SerializeField]
		private Element clearFilterButton;

		[SerializeField]
		private Element numberOfSelectedItems;

		public event Action<CategoryOfFilterView> OnExpanded;

		public event Action<CategoryOfFilterView> OnClear;

		private iGUIElement Holder;

		public float Y => Holder.positionAndSize.y;

		private void Awake()
		{
			Holder = GetComponent<iGUIElement>();
			header1.clickCallback += () => OnExpanded?.Invoke(this);
			header2.clickCallback += () => OnExpanded?.Invoke(this);
			clearFilterButton.clickCallback += () => OnClear?.Invoke(this);
			// RefreshTitle runs again whenever the toggle state or the count text changes,
			// including changes made inside Refresh.
			title.CurrentStateChanged += (state) => RefreshTitle();
			numberOfSelectedItems.TitleChanged += (text) => RefreshTitle();
		}

		public void Reset(bool expanded)
		{
			// Removing all subscribers here keeps a pooled instance from calling the previous
			// model. CategoryOfFilterModel.Spawn calls Reset before it subscribes.
			OnExpanded = null;
			OnClear = null;
			if (expanded)
				title.On();
			else
				title.Off();
		}

		public void Refresh(string category, bool expanded, float y, int order, int numberOfSelectedValues, bool drawTopLine)
		{
			title.Title = category;
			Holder.positionAndSize.y = y;
			Holder.order = order;
			if (expanded)
			{
				title.On();
			}
			else
			{
				title.Off();
			}
			topLine.setEnabled(drawTopLine);
			// A count of zero or less becomes an empty string, and RefreshTitle treats that as
			// "hide both count and clear button".
			numberOfSelectedItems.Title = numberOfSelectedValues > 0 ? numberOfSelectedValues.ToString() : string.Empty;
			RefreshTitle();
		}

		private void RefreshTitle()
		{
			// The badge shows only while collapsed and the clear button only while expanded, so at
			// most one of them is enabled at a time.
			numberOfSelectedItems.setEnabled(title.IsOff && !string.IsNullOrEmpty(numberOfSelectedItems.Title));
			clearFilterButton.setEnabled(title.IsOn && !string.IsNullOrEmpty(numberOfSelectedItems.Title));
			RefreshHeaderMargin();
		}

		private void RefreshHeaderMargin()
		{
			var m = header1.margin;
			// header1's right margin is 110 while the clear button is enabled, otherwise 48.
			m.right = clearFilterButton.enabled ? 110 : 48;
			header1.setMargin(m);
		}
	}
}
