/*
 * Splits a toolbar's width between a text label and a preset dropdown. It re-splits whenever the
 * main rect's width changes, which is checked each frame.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace SelInspector {
	public class ToolbarPresetDropdown : MonoBehaviour
	{
		[SerializeField] private Text		text;
		[SerializeField] private RectTransform	textRT;
		[SerializeField] private RectTransform	dropdownRT;
		[SerializeField] private RectTransform	mainRT;
		private const float minDropdownWidth = 150f;

		private WidthChangeObserver widthObserver;

		private void Awake()
		{
			widthObserver = new WidthChangeObserver(mainRT);
			widthObserver.OnChanged += WidthObserver_OnChanged;
		}
		private void Update()
		{
			widthObserver.Tick();
		}

		private void WidthObserver_OnChanged()
		{
			Refresh();
		}
		public void Refresh()
		{
			// The text needs its preferred width plus 8. Example: preferred 92 gives 100, so a
			// 400-wide inspector gives the dropdown 300. A 200-wide inspector keeps the dropdown
			// at 150 and squeezes the text to 50.
			float minTextWidth = LayoutUtility.GetPreferredWidth(textRT) + 8;
			float inspectorWidth = mainRT.rect.width;
			if (inspectorWidth < minTextWidth + minDropdownWidth) {
				dropdownRT.sizeDelta = new Vector2(minDropdownWidth, dropdownRT.rect.height);
				textRT.sizeDelta = new Vector2(inspectorWidth - minDropdownWidth, textRT.rect.height);
			} else {
				textRT.sizeDelta = new Vector2(minTextWidth, textRT.rect.height);
				dropdownRT.sizeDelta = new Vector2(inspectorWidth - minTextWidth, dropdownRT.rect.height);
			}
		}
	}
}
