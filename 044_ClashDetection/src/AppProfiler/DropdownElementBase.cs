/*
 * Pooled view for one dropdown row. Presenters configure it through chained setters that each
 * return the view, and clicks on its button are raised as OnClick. It also reports the widths a
 * presenter needs when fitting the dropdown: the horizontal offset, the icon container's layout
 * minimum width and the measured tip text.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler
{
	/// <summary> Represent button created by DropdownElementPresenter </summary>
	public abstract class DropdownElementBase : MonoBehaviour
	{
		public bool IgnoreWhileDropdownWidthCalculating;

		[SerializeField] Button button;

		public RectTransform rectTransform;

		public Text label;

		/// <summary> For example, hotkeys text </summary>
		public Text tipCaption;

		[SerializeField] GameObject iconContainer;

		public bool IconContainerAlwaysEnabled;

		[SerializeField] Image icon;

		/// <summary> For example, hotkeys text </summary>
		[SerializeField] UnityEngine.UI.LayoutElement tipLayoutElement;

		[SerializeField]
		StaticTooltip tooltip;

		/// <summary>
		/// The presenter adds this to each row's preferred width.
		/// </summary>
		[SerializeField] float offset = 24;

		[SerializeField] TooltipOnText tooltipIfShorten;

		bool iconContainerLayoutInited;

		UnityEngine.UI.LayoutElement cachedIconContainerLayoutElement;

		/// <summary>
		/// Records that a key tip was set, so Awake does not clear one assigned earlier.
		/// </summary>
		bool tipTextIsSet;

		public float Height => rectTransform.rect.height;
		public float HorizontalOffsetWidth => offset;

		public event System.Action OnClick;
		public event System.Action OnCaptionChanged;

		protected virtual void Awake()
		{
			button.onClick.AddListener(() => OnClick?.Invoke());

			// Height is the shared UI element height, the same value the presenter reports for
			// stacking.
			rectTransform.sizeDelta = new Vector2(0, HelperV5.UIElementHeight);

			if (!tipTextIsSet)
				SetKeyTip(null);
		}

		public void SetPosition(float x, float y)
		{
			rectTransform.anchoredPosition = new Vector2(x, y);
		}

		public DropdownElementBase SetLabel(string txt)
		{
			label.text = txt;

			OnCaptionChanged?.Invoke();
			return this;
		}

		public DropdownElementBase SetKeyTip(string value)
		{
			tipTextIsSet = true;

			if (tipCaption != null)
			{
				tipCaption.text = value;
				// The caption is shown only when the tip has text; SetKeyTip(null) from Awake
				// hides it.
				tipCaption.gameObject.SetActive(!value.IsNullOrEmpty());
			}
			return this;
		}

		public DropdownElementBase SetTooltipCaption(string value)
		{
			bool tooltipWillBeVisible = false;

			if (tooltip != null)
			{
				if (!string.IsNullOrEmpty(value))
				{
					tooltip.enabled = true;
					tooltip.SetText(value);
					tooltipWillBeVisible = true;
				}
				else
					tooltip.enabled = false;
			}

			// The explicit tooltip and the shortened-text tooltip are never enabled together: a
			// non-empty caption turns the explicit one on and this one off; without a tooltip
			// component this one stays on.
			if(tooltipIfShorten != null)
			{
				tooltipIfShorten.enabled = !tooltipWillBeVisible;
			}

			return this;
		}

		public DropdownElementBase SetIcon(Sprite spr)
		{
			if (icon == null)
				return this;

			if (spr != null)
			{
				icon.sprite = spr;
				icon.gameObject.SetActive(true);
			}
			else
			{
				icon.gameObject.SetActive(false);
			}

			// The container stays visible without a sprite when IconContainerAlwaysEnabled is set.
			if (iconContainer != null)
				iconContainer.SetActive(IconContainerAlwaysEnabled || spr != null);

			return this;
		}

		public virtual DropdownElementBase SetInteractable(bool value)
		{
			button.interactable = value;
			return this;
		}

		/// <summary> Override if needed. </summary>
		public virtual DropdownElementBase SetSelected(bool value)
		{
			return this;
		}

		public DropdownElementBase RefreshTextLayout(float width)
		{
 			var tooltipWidth = GetTooltipWidth();

			// The tip column's preferred width follows the measured tip text, or 0 when there is
			// none.
			if (tipLayoutElement != null)
				tipLayoutElement.preferredWidth = tooltipWidth;

			return this;
		}

		protected float GetTooltipWidth()
		{
			if (tipCaption == null || string.IsNullOrEmpty(tipCaption.text))
				return 0f;

			return GetTextPreferredWidth(tipCaption);
		}

		protected static float GetTextPreferredWidth(Text component)
		{
			Vector2 pivot = new Vector2(0, 24);
			return UIHelperShared.GetPreferredWidth(component, ref pivot);
		}

		public float GetIconContainerLayoutWidth()
		{
			if (iconContainer == null)
				return 0;

			// The LayoutElement lookup runs once; a missing one stays null and yields 0 on every
			// later call.
			if (!iconContainerLayoutInited)
			{
				iconContainerLayoutInited = true;
				cachedIconContainerLayoutElement = iconContainer.GetComponent<UnityEngine.UI.LayoutElement>();
			}

			if (cachedIconContainerLayoutElement != null)
				return cachedIconContainerLayoutElement.minWidth;

			return 0;
		}

		public abstract DropdownElementBase SetStyle(DropdownOptions.StyleEnum style);
	}
}
