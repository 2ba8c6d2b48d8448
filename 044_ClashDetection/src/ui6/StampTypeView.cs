/*
 * View for one stamp entry that adapts to list, collapsed and grid layout modes and to the
 * regular, export and delete view modes. Refresh sets texts, colors, selection marks and the error
 * button on every call, while the layout work in RefreshViewMode runs only when the layout mode
 * differs from the last one applied. Pointer, drop and button events are passed on as C# events
 * for a presenter, and both the delete and export toggles raise OnMultiselectClick.
 */
using aux;
using input2;
using iGUI;
using System;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Event = UnityEngine.Event;

namespace ui6
{
	public class StampTypeView : BaseView5
	{
		[SerializeField]
		private RectTransform stampImageContainer;
		[SerializeField]
		private LayoutGroup stampContainerLayoutGroup;
		[SerializeField]
		private ColorToggle5 selectBackground;
		[SerializeField]
		private Area5 interactiveArea;
		[SerializeField]
		private Image selectCircleBg;
		[SerializeField]
		private Image whiteBg;
		[SerializeField]
		private Image stroke;
		[SerializeField]
		private Text nameLabel;
		[SerializeField]
		private Text descLabel;
		[SerializeField]
		private TooltipOnText descTooltip;
		[SerializeField]
		private ButtonToggle5 _deleteBtn;
		[SerializeField]
		private ButtonToggle5 _exportButton;
		[SerializeField]
		private Button errorButton;

		/// <summary>
		/// Horizontal positions of the stamp image per layout mode, written to
		/// stampImageContainer.anchoredPosition; widthInGridMode is the fixed row width in grid
		/// mode.
		/// </summary>
		[SerializeField]
		private int stampImageOffsetInListMode = 36;
		[SerializeField]
		private float stampImageOffsetInCollapsedMode = 11.5f;
		[SerializeField]
		public int widthInGridMode = 42;
		[SerializeField]
		private int stampImageOffsetInGridMode = 3;

		/// <summary>
		/// OnClick and OnMultiselectClick start with an empty handler, so FireClick and
		/// ToggleSelectHandler can invoke them without a null check.
		/// </summary>
		public event Action OnClick = () => { };

		public event Action OnMultiselectClick = () => { };

		public event Action OnBrokenClick = () => { };

		public event Action<PointerEventData> OnPointerDownWasOccurred;
		public event Action<PointerEventData> OnPointerUpWasOccurred;

		public event Action OnDrop;

		public void FireOnDropEvnt(){
			this.OnDrop?.Invoke();
		}

		public event Action OnReadyToDrop;

		public void FireOnReadyToDrop(){
			this.OnReadyToDrop?.Invoke();
		}

		[Header("broken error")]
		[SerializeField]
		private int textRightOffsetDefault = -60;
		[SerializeField]
		private int textRightOffsetWithError = -115;

		/// <summary>
		/// Null until the first Refresh, so the first call always applies a layout.
		/// </summary>
		StampListMode? lastMode = null;
		void Awake()
		{
			this.interactiveArea.onPointerDownWasOccurred += this.FireOnPointerDownWasOccurred;
			this.interactiveArea.onPointerClickWasOccurred += (eventData) => { this.FireClick(); };
			this.interactiveArea.onPointerUpWasOccurred += this.FireOnPointerUpWasOccurred;

			this._deleteBtn.clickCallback += ToggleSelectHandler;
			this._exportButton.clickCallback += ToggleSelectHandler;
			this.errorButton.onClick.AddListener(this.FireOnErrorClick);
		}

		public void Refresh(StampListMode layoutMode, IStampDataForList stamp, bool isSelected, ManageStampsUI.ViewMode viewMode, bool isMultiSelected, bool isBroken)
		{
			this.nameLabel.text = stamp.ABR;
			this.descLabel.text = stamp.desc;
			// Selection shows as a colored background in list mode and as a circle otherwise; for
			// example, selected in GRID gives colorsSelect false and circleSelect true.
			var grayToggle = layoutMode == StampListMode.LIST;
			var colorsSelect = isSelected && grayToggle;
			var circleSelect = isSelected && !grayToggle;
			var colorType = stamp.colorEnum;
			// A yellow stroke gets a white backing, unless circle selection turns stroke and label
			// white and drops the backing.
			var brightStroke = colorType == vim.ColorTypeEnum.Yellow;
			var color = ColorsDef.ConvertToColor(colorType);
			var labelColor = color;

			this.selectBackground.SetState(colorsSelect);
			this.selectCircleBg.enabled = circleSelect;
			if (circleSelect)
			{
				brightStroke = false;
				color = Color.white;
				labelColor = Color.white;
			}

			// Export and delete toggles appear only in list mode under their own view mode, and
			// their on state mirrors isMultiSelected.
			this._exportButton.gameObject.SetActive(grayToggle && viewMode == ManageStampsUI.ViewMode.EXPORT);
			this._exportButton.SetState(isMultiSelected && viewMode == ManageStampsUI.ViewMode.EXPORT);
			this._deleteBtn.gameObject.SetActive(grayToggle && viewMode == ManageStampsUI.ViewMode.DELETE);
			this._deleteBtn.SetState(isMultiSelected && viewMode == ManageStampsUI.ViewMode.DELETE);
			this.whiteBg.enabled = brightStroke;
			this.stroke.color = color;
			this.nameLabel.color = labelColor;

			if (!this.lastMode.HasValue || this.lastMode.Value != layoutMode)
			{
				this.lastMode = layoutMode;
				this.RefreshViewMode(layoutMode);
			}

			this.RefreshBroken(layoutMode, viewMode, isBroken);
		}

		/// <summary>
		/// True for the two multi-select view modes, EXPORT and DELETE.
		/// </summary>
		static bool CheckSelectMode(ManageStampsUI.ViewMode mode)
		{
			return mode == ManageStampsUI.ViewMode.EXPORT || mode == ManageStampsUI.ViewMode.DELETE;
		}

		void RefreshViewMode(StampListMode mode)
		{
			// GRID gets a fixed width and an anchorMax.x of 0, while the other modes stretch to
			// anchorMax.x of 1 with zero horizontal offsets.
			int? viewWith = null;
			float xMax = 1f;
			float imageOffset;

			switch (mode)
			{
				case StampListMode.COLLAPSED:
					imageOffset = this.stampImageOffsetInCollapsedMode;
					break;
				case StampListMode.GRID:
					viewWith = this.widthInGridMode;
					xMax = 0f;
					imageOffset = this.stampImageOffsetInGridMode;
					break;
				// Any mode not named here gets the list layout.
				default:
				case StampListMode.LIST:
					imageOffset = this.stampImageOffsetInListMode;
					break;
			}

			this.thisContainer.anchorMax = this.thisContainer.anchorMax.SetX(xMax);
			if (viewWith != null)
			{
				// Sets the width against the current anchors, 42 units with the default
				// widthInGridMode.
				this.thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (float)viewWith);
			}
			else
			{
				this.thisContainer.offsetMax = this.thisContainer.offsetMax.SetX(0);
				this.thisContainer.offsetMin = this.thisContainer.offsetMin.SetX(0);
			}
			// Only list mode shows the description label, and the other modes offer the text as a
			// tooltip instead.
			var hasDescription = mode == StampListMode.LIST;
			this.stampContainerLayoutGroup.childAlignment = mode == StampListMode.LIST ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;
			this.descLabel.gameObject.SetActive(hasDescription);
			this.descTooltip.enabled = !hasDescription;
			this.stampImageContainer.anchoredPosition = this.stampImageContainer.anchoredPosition.SetX(imageOffset);
		}

		void RefreshBroken(StampListMode layoutMode, ManageStampsUI.ViewMode viewMode, bool isBroken)
		{
			// The error shows only for a broken stamp in list mode under REGULAR; a broken stamp
			// in EXPORT mode keeps the label at the default offset of -60.
			var showError = isBroken && layoutMode == StampListMode.LIST && viewMode == ManageStampsUI.ViewMode.REGULAR;
			this.errorButton.gameObject.SetActive(showError);
			this.descLabel.rectTransform.offsetMax = this.descLabel.rectTransform.offsetMax.SetX(showError ? this.textRightOffsetWithError : this.textRightOffsetDefault);
		}

		void FireClick()
		{
			this.OnClick();
		}
		void FireOnPointerDownWasOccurred(PointerEventData eventData)
		{
			this.OnPointerDownWasOccurred?.Invoke(eventData);
		}
		void FireOnPointerUpWasOccurred(PointerEventData eventData)
		{
			this.OnPointerUpWasOccurred?.Invoke(eventData);
		}
		void ToggleSelectHandler()
		{
			this.OnMultiselectClick();
		}
		void FireOnErrorClick()
		{
			this.OnBrokenClick?.Invoke();
		}

		public bool IsUnderMouse(Vector2 mousePos)
		{
			// Converts the UI position to screen space before testing it against this view's
			// rectangle.
			mousePos = mousePos.AdoptUIToScreen();
			return this.thisContainer.RectangleContainsScreenPoint(mousePos);
		}
	}
}
