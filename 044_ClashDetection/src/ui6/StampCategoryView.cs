/*
 * Draws one stamp-category row in the stamps list and turns its button presses into events. Awake
 * wires the area, triangle, error, delete and export buttons; delete and export both raise
 * OnMultiselectClick. OnDrop and OnReadyToDrop are raised only through their public Fire methods.
 * Refresh writes the name, toggle states and icon. It reruns the layout in RefreshViewMode only
 * when the collapsed or multiselect mode differs from the previous call. It then sets the
 * visibility of the multiselect buttons, icon, text and broken-state error button.
 */
using System;
using aux;
using UnityEngine;
using ui5;
using UnityEngine.UI;

namespace ui6 {
	public class StampCategoryView : BaseView5	{

		public event Action OnClick;
		public event Action OnTriangleClick;
		public event Action OnMultiselectClick;
		public event Action OnDrop;
		public event Action OnBrokenClick;

		public void FireOnDropEvnt()
		{
			OnDrop?.Invoke();
		}

		public event Action OnReadyToDrop;
		public void FireOnReadyToDrop()
		{
			OnReadyToDrop?.Invoke();
		}

		[SerializeField] private Button areaBtn;
		[SerializeField] private Button triangleAreaBtn;
		[SerializeField] private Text label;
		[SerializeField] private Image icon;
		[SerializeField] private RectTransform textContainer;
		[SerializeField] private Toggle5 triangleToggle;
		[SerializeField] private RectTransform downBorderRect;
		[SerializeField] private ColorToggle5 selectBackground;
		[SerializeField] private ColorToggle5 highlightIcon;
		[SerializeField] private ButtonToggle5 _deleteBtn;
		[SerializeField] private ButtonToggle5 _exportButton;

		[Header("broken error")]
		[SerializeField] private Button errorButton;

		[Header("icons")]
		[SerializeField] private Sprite copyIcon;
		[SerializeField] private Sprite recentIcon;
		[SerializeField] private Sprite regularIcon;
		[SerializeField] private Sprite noCategoryIcon;

		/// <summary>
		/// Null until the first Refresh, so the first call always applies the layout; after that,
		/// the layout is reapplied only on a change.
		/// </summary>
		private bool? lastModeIsCollapsed = null;
		private bool? lastModeIsMultiSelect = null;

		/// <summary>
		/// Left offsets go into offsetMin.x; right offsets are negated into offsetMax.x.
		/// </summary>
		private const float borderLeftOffset = 36f;
		private const float textOffsetLeft_CollapsedMode = 6f;
		private const float textOffsetRight_CollapsedMode = 12f;
		private const float textOffsetLeft_FullMode = 65f;
		private const float textOffsetRight_FullMode = 12f;
		private const float textOffsetLeft_Selected = 65f;
		private const float textOffsetRight_Selected = 60f;
		private const float iconOffsetInCollapsedMode = 27f;
		private const float iconOffsetInFullMode = 29f;

		/// <summary>
		/// Cached in Awake, which therefore has to run before the first Refresh that changes the
		/// layout.
		/// </summary>
		private RectTransform iconRect;
		
		private void Awake()
		{
			iconRect = icon.rectTransform;
			areaBtn.onClick.AddListener( FireClick );
			triangleAreaBtn.onClick.AddListener( TriangleBtn_clickCallback );
			_deleteBtn.clickCallback += FireMultiselectClick;
			_exportButton.clickCallback += FireMultiselectClick;
			errorButton.onClick.AddListener( FireOnErrorClick );
		}

		private void FireMultiselectClick()
		{
			OnMultiselectClick?.Invoke();
		}

		public void Refresh( StampListMode layoutMode, StampCategoryType type, string categoryName, bool isOpen,
			bool isSelected, bool isHighlighted, ManageStampsUI.ViewMode viewMode, bool isMultiselected, bool isBroken)
		{
			label.text = categoryName;
			triangleToggle.SetState( isOpen );
			selectBackground.SetState( isSelected );
			highlightIcon.SetState( isHighlighted );

			// Any type not matched below, including the enum's default, keeps the regular icon.
			Sprite currentIcon = regularIcon;
			switch ( type ) {
				case StampCategoryType.Copy:
					currentIcon = copyIcon;
					break;
				case StampCategoryType.Recent:
					currentIcon = recentIcon;
					break;
				case StampCategoryType.NoCategory:
					currentIcon = noCategoryIcon;
					break;
			}

			icon.sprite = currentIcon;

			bool isCollapsedMode = layoutMode == StampListMode.COLLAPSED;
			// Any view mode other than REGULAR counts as multiselect, e.g. EXPORT or DELETE.
			bool isMultiSelect = viewMode != ManageStampsUI.ViewMode.REGULAR;

			if ( !lastModeIsCollapsed.HasValue ||
			     lastModeIsCollapsed.Value != isCollapsedMode ||
			     !lastModeIsMultiSelect.HasValue ||
			     lastModeIsMultiSelect.Value != isMultiSelect )
			{
				lastModeIsCollapsed = isCollapsedMode;
				lastModeIsMultiSelect = isMultiSelect;
				RefreshViewMode( isCollapsedMode, isMultiSelect );
			}


			// Each multiselect button shows only in full layout with its own view mode, and shows
			// checked only when the row is multiselected in that mode.
			_exportButton.gameObject.SetActive( !isCollapsedMode && viewMode == ManageStampsUI.ViewMode.EXPORT );
			_exportButton.SetState( isMultiselected && viewMode == ManageStampsUI.ViewMode.EXPORT );
			_deleteBtn.gameObject.SetActive( !isCollapsedMode && viewMode == ManageStampsUI.ViewMode.DELETE );
			_deleteBtn.SetState( isMultiselected && viewMode == ManageStampsUI.ViewMode.DELETE );

			// Only the enum's default value counts as an ordinary category. Collapsed ordinary
			// rows show text without an icon; collapsed special rows show the icon without text;
			// full layout shows both.
			bool isSpecialCategory = type != default(StampCategoryType);
			icon.gameObject.SetActive( !isCollapsedMode || isSpecialCategory );
			textContainer.gameObject.SetActive( !( isCollapsedMode && isSpecialCategory ) );

			RefreshBroken( layoutMode, viewMode, isBroken);
		}
		
		private void RefreshViewMode( bool isCollapsedMode, bool isMultiselect )
		{
			// In collapsed layout the label is centered, the bottom border starts at 0 instead of
			// 36, and the expand triangle is hidden.
			label.alignment = isCollapsedMode ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
			downBorderRect.offsetMin = downBorderRect.offsetMin.SetX( isCollapsedMode ? 0 : borderLeftOffset );
			UpdateTextMargins( isCollapsedMode, isMultiselect );
			iconRect.anchoredPosition = iconRect.anchoredPosition.SetX( isCollapsedMode ? iconOffsetInCollapsedMode : iconOffsetInFullMode );
			triangleToggle.gameObject.SetActive( !isCollapsedMode );
		}

		private void RefreshBroken(StampListMode layoutMode, ManageStampsUI.ViewMode viewMode, bool isBroken)
		{
			// The error button appears only for a broken category in FULL layout and REGULAR view
			// mode; it is hidden in every other case.
			bool canDisplayInFullMode = isBroken && layoutMode == StampListMode.FULL && viewMode == ManageStampsUI.ViewMode.REGULAR;
			errorButton.gameObject.SetActive( canDisplayInFullMode);
		}

		private void UpdateTextMargins( bool isCollapsedMode, bool isMultiselect )
		{
			float left, right;
			// Collapsed layout takes precedence over multiselect. Collapsed gives 6 and 12; full
			// multiselect gives 65 and 60; full regular gives 65 and 12.
			if( isCollapsedMode )
			{
				left = textOffsetLeft_CollapsedMode;
				right = textOffsetRight_CollapsedMode;
			}
			else if ( isMultiselect )
			{
				left = textOffsetLeft_Selected;
				right = textOffsetRight_Selected;
			}
			else
			{
				left = textOffsetLeft_FullMode;
				right = textOffsetRight_FullMode;
			}
			textContainer.offsetMin = textContainer.offsetMin.SetX( left );
			// The right margin is stored as a negative offsetMax.x, e.g. -60 in multiselect mode.
			textContainer.offsetMax = textContainer.offsetMax.SetX( -right );

		}

		private void FireClick()
		{
			OnClick?.Invoke();
		}

		private void TriangleBtn_clickCallback()
		{
			OnTriangleClick?.Invoke();
		}

		private void FireOnErrorClick() {
			OnBrokenClick?.Invoke();
		}
	}
}
