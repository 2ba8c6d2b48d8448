/*
 * Model side of one dropdown row: it keeps the option and prefab, spawns a view from ElementsPool
 * in Create and hands it back in Release. It pushes the option's text, icon, state and style onto
 * the view when the view is created or its width changes. Width and height come from the option
 * and the prefab, so the dropdown can measure rows that have no view.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler
{
	public class DropdownElementPresenter : IDropdownElement, IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight
	{
		private const float tooltipLeftOffsetWidth = 8;

		public DropdownOptions Option;

		private DropdownElementBase prefab;

		// created object
		private DropdownElementBase view;

		public bool IsViewExist => view != null;

		private float width;

		public System.Action OnClicked;

		public bool isFiltered { get; set; }
		public float height => HelperV5.UIElementHeight;

		public string Caption => Option.Name;

		public bool CanBeFilteredBySearch => true;

		public DropdownElementPresenter(DropdownElementBase prefab, DropdownOptions option)
		{
			Option = option;
			this.prefab = prefab;
		}

		public RectTransform GetClickContent()
		{
			if (view != null)
			{
				return view.rectTransform;
			}

			return null;
		}

		public void Create(UnityEngine.Transform parent)
		{
			// Calling Create again while a view exists does nothing, so restacking never spawns
			// duplicates.
			if (view == null)
			{
				view = ElementsPool.Spawn(prefab, parent);
				view.OnClick += ClickHandler;

				RefreshView();
			}
		}

		public void Release()
		{
			if (view != null)
			{
				// Unsubscribed before pooling so a reused view cannot click through to this
				// presenter.
				view.OnClick -= ClickHandler;
				ElementsPool.Release(view);

				view = null;
			}
		}

		void RefreshView()
		{
			if (view != null)
			{
				view.SetLabel(Option.Name);
				view.SetTooltipCaption(Option.Tooltip);
				view.SetIcon(Option.Icon);

				view.SetSelected(Option.IsSelected);

				view.SetInteractable(Option.IsInteractable);

				view.SetKeyTip(Option.KeyTip);

				view.RefreshTextLayout(width);

				view.SetStyle(Option.Style);
			}
		}

		void ClickHandler()
		{
			OnClicked?.Invoke();
		}

		public void SetPosition(float x, float y)
		{
			if (view != null)
				view.SetPosition(x, -y);
		}

		public void SetWidth(float value)
		{
			width = value;
			RefreshView();
		}

		public float GetPreferredWidth()
		{
			var captionTextWidth = GetTextPreferredWidth(prefab.label, Option.Name);
			var iconWidth = GetIconWidth();

			var tooltipWidth = GetTooltipWidth();

			// Example: caption 120, icon container 20 and key tip 30 with the default offset 24
			// give 120 + 20 + (8 + 30) + 24 = 202.
			return captionTextWidth + iconWidth + tooltipWidth + prefab.HorizontalOffsetWidth;
		}

		float GetIconWidth()
		{
			// Icon room is reserved when the prefab always shows its container, even without a
			// sprite.
			if (prefab.IconContainerAlwaysEnabled || Option.Icon != null)
			{
				return prefab.GetIconContainerLayoutWidth();
			}

			return 0;
		}

		float GetTextPreferredWidth(Text component, string caption)
		{
			Vector2 pivot = new Vector2(0, 24);
			return UIHelperShared.GetPreferredWidth(component, ref pivot, caption);
		}

		float GetTooltipWidth()
		{
			if (prefab.tipCaption == null || string.IsNullOrEmpty(Option.KeyTip))
				return 0f;

			return tooltipLeftOffsetWidth + GetTextPreferredWidth(prefab.tipCaption, Option.KeyTip);
		}
	}
}
