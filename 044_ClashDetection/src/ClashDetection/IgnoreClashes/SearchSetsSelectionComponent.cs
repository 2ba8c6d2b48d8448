/*
 * A reusable view showing the selected set names, a warning icon with a tooltip, and an edit
 * button. Edit clicks are raised with the button's `RectTransform` so a dropdown can be placed
 * next to it. An expand toggle, shown only when `miltipleSetsAvailable` is set, switches the
 * caption between its minimum height and its full height.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IgnoreClashes
{
	public class SearchSetsSelectionComponent : MonoBehaviour
	{
		public event Action<RectTransform> OnButtonEditClicked;

		/// <summary>
		/// True while a warning caption is being shown.
		/// </summary>
		public bool HasBrokenSet => warningContent.activeSelf;

		[SerializeField]
		private RectTransform content;
		[SerializeField]
		private Button buttonEdit;
		[SerializeField]
		private RectTransform buttonEditRT;
		[SerializeField]
		private Text selectedSetsCaption;
		[SerializeField]
		private LayoutElement selectedSetsCaptionLayout;
		[SerializeField]
		private GameObject warningContent;
		[SerializeField]
		private StaticTooltip warningTooltip;
		[SerializeField]
		private ui6.ToggleButton6 expandToggle;
		[SerializeField]
		private bool miltipleSetsAvailable;

		private void Awake()
		{
			buttonEdit.onClick.AddListener(() => OnButtonEditClicked?.Invoke(buttonEditRT));
			expandToggle.gameObject.SetActive(miltipleSetsAvailable);
			expandToggle.OnClick.AddListener(ExpandToggleClickedHandler);
		}
		private void ExpandToggleClickedHandler()
		{
			expandToggle.SetState(!expandToggle.IsOn.Value);
			// A `LayoutElement` value of -1 means "not set", so the expanded caption takes its
			// full text height. Collapsed, it is held at `minHeight`.
			selectedSetsCaptionLayout.preferredHeight = expandToggle.IsOn.Value ? -1f : selectedSetsCaptionLayout.minHeight;
		}

		public void SetInteractable(bool value)
		{
			// The edit button is hidden, not just disabled, when the view is not interactable.
			buttonEditRT.gameObject.SetActive(value);
		}
		public void RefreshView(RefreshData data)
		{
			selectedSetsCaption.text = data.SelectedSets;
			// The warning icon appears only for a non-empty caption, but the tooltip text is
			// always set.
			warningContent.SetActive(!string.IsNullOrEmpty(data.WarningCaption));
			warningTooltip.SetText(data.WarningCaption);
			if (string.IsNullOrEmpty(data.SelectedSets)) {
				// An empty caption can shrink the content, so its layout is marked for rebuild.
				LayoutRebuilder.MarkLayoutForRebuild(content);
			}
		}

		public struct RefreshData
		{
			public string SelectedSets;
			public string WarningCaption;
		}
	}
}
