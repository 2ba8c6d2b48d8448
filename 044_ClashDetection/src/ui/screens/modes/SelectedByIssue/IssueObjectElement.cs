/*
 * A row view for one object of an issue. It shows a name, either a normal icon or a broken-object
 * icon, and the selection state through both a color toggle and a two-state button. It forwards
 * single and double clicks from a double-click button as events. GetWidth estimates the row's
 * preferred width from the text plus fixed icon and padding widths.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using ui5;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectElement : BaseView5
	{
		[SerializeField]
		private Text Name = null;

    [SerializeField]
    private ColorToggle5 colorToggle = null;

		[SerializeField]
		private Image icon = null;
		[SerializeField]
		private GameObject brokenIcon = null;

		[SerializeField]
		private MultiStateButton6 multistateController = null;
    
    [SerializeField]
    private DoubleClickButton doubleClickHandler = null;

    public event Action OnClick;
    public event Action OnDoubleClick;

    private void Awake()
    {
      doubleClickHandler.onClick.AddListener(() =>
      {
        OnClick();
      });
      
      doubleClickHandler.onDoubleClick.AddListener(OnDoubleClick_Handler);
    }

    private void OnDoubleClick_Handler()
    {
      this.OnDoubleClick?.Invoke();
    }

    public void SetName(string name)
		{
			Name.text = name;
		}

		public void SetIsSelected(bool value)
		{
      colorToggle.SetState(value);
      // State index 1 means selected and 0 means unselected.
      multistateController.SetState(value ? 1 : 0);
		}

		public void SetIsBroken(bool value)
		{
			// The normal icon and the broken icon are mutually exclusive.
			icon.gameObject.SetActive(!value);
			brokenIcon.SetActive(value);
		}

		public void SetIcon(Sprite sprite)
		{
			this.icon.sprite = sprite;
		}

		public void SetHeight(float h)
		{
			var size = thisContainer.sizeDelta;
			size.y = h;
			thisContainer.sizeDelta = size;
		}

		public float GetWidth()
		{
			var textWidth = LayoutUtility.GetPreferredWidth(Name.rectTransform);
			var iconWidth = 30;
			var offset = 14;
			// For example, text with a preferred width of 100 gives 30 + 14 + 100 = 144.
			return iconWidth + offset + textWidth;
		}
	}
}
