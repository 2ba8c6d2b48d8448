/*
 * Draws one marker (issue) row in a list. Refresh stores the marker, and RefreshView turns it into
 * labels, icons, status, priority, deadline and counters through IssueViewRefreshData.
 * RefreshStyle picks colours from highlight and deadline state. RefreshSelectedState switches the
 * row between normal mode and checkbox mode by resizing its left and right containers. Clicks on
 * the row area, on the body text, on the checkbox and on the selected-items counter are raised as
 * events. Links in the body text open a URL or a file preview.
 */
using System;
using aux;
using info;
using issueTracker;
using Mobile.ui;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class MarkerElementView6 : MonoBehaviour
{
	public const int OneLineHeight = 120;

	public const int TwoLineHeight = 140;

	public const int ThreeLineHeight = 160;

	[SerializeField]
	private RectTransform rectTransform;

	[SerializeField]
	private LayoutController layoutController;

	[SerializeField]
	private DoubleClickButton clickArea;

	[SerializeField]
	private MarkerStyleController styleController;

	[SerializeField]
	private ToggleButton6 checkbox;

	[Header("Header")]
	[SerializeField]
	private GameObject customTypeContainer;

	[SerializeField]
	private Image customTypeIcon;

	[SerializeField]
	private Text labelId;

	[SerializeField]
	private Text labelNum;

	[SerializeField]
	private Text labelWho;

	[Header("Second line")]
	[SerializeField]
	private GameObject issueIcon;

	[SerializeField]
	private Mobile.ui.StampView stampView;

	[SerializeField]
	private IssuePriorityView priorityView;

	[SerializeField]
	private IssueStatusView statusView;

	[Header("Body")]
	[SerializeField]
	private UrlTextComponent contentText;

	[Header("Bottom")]
	[SerializeField]
	private IconsLayout iconsLayout;

	[SerializeField]
	private IconLayoutElementBase newIndicatorContainer;

	[SerializeField]
	private IconLayoutElementBase offlineIconContainer;

	[SerializeField]
	private IconLayoutElementBase notificationsContent;

	[SerializeField]
	private Text notificationsCaption;

	[SerializeField]
	private DeadlineView deadlineView;

	[SerializeField]
	private TextLayoutElement rfiCaption;

	[SerializeField]
	private IconLayoutElementBase hasAttachesIcon;

	[SerializeField]
	private Button selectedItemsClickArea;

	[SerializeField]
	private Text selectedItemsCaption;

	[SerializeField]
	private IssueTypeIcon typeIcon;

	private vim.Marker data;

	public Text BodyTextComponent => contentText.textComponent;

	public event Action onSelectClick;

	public event Action onAreaClicked;

	public event Action onAreaSelectShiftClicked;

	public event Action onAreaDoubleClicked;

	public event Action OnSelectedItemsClicked;

	private void Awake()
	{
		checkbox.OnClick.AddListener(SelectButtonClickHandler);
		clickArea.onClick.AddListener(AreaClicked);
		clickArea.onDoubleClick.AddListener(AreaDoubleClicked);
		selectedItemsClickArea.onClick.AddListener(SelectedItemsClickHandler);
		contentText.OnUrlClicked += UrlClickHandler;
		contentText.OnFileClicked += FileClickHandler;
		// Clicks on the body text go through their own double-click detector and raise the same
		// area events as clickArea, so the text does not swallow row clicks.
		DoubleClickHandler doubleClickHandler = new DoubleClickHandler();
		contentText.OnClicked += doubleClickHandler.ClickHandle;
		doubleClickHandler.OnClicked += AreaClicked;
		doubleClickHandler.OnDoubleClicked += AreaDoubleClicked;
		// Brings the container widths in line with whatever checkbox visibility the prefab starts
		// with.
		layoutController.Refresh(layoutController.CheckboxContainer.gameObject.activeSelf);
		hasAttachesIcon.SetIsActive(false);
	}

	/// <summary>
	/// Removes every handler from the select and the three area events; OnSelectedItemsClicked
	/// keeps its handlers.
	/// </summary>
	public void ResetEvents()
	{
		this.onSelectClick = null;
		this.onAreaClicked = null;
		this.onAreaSelectShiftClicked = null;
		this.onAreaDoubleClicked = null;
	}

	public GameObject gObject => base.gameObject;

	public void SetY(float y)
	{
		// Y grows downward, so y = 240 puts the row's anchor at -240.
		rectTransform.anchoredPosition = new Vector2(0f, 0f - y);
	}

	public void Refresh(vim.Marker marker)
	{
		data = marker;
		RefreshView();
	}

	public void RefreshStyle(bool isHighlighted)
	{
		// Example: highlighted with a passed deadline gives DeadlineSelected, highlighted alone
		// gives Selected, a deadline alone gives Deadline, and neither gives Default.
		bool flag = MarkersHelperShared.IsDeadline(data);
		MarkerStyleController.Style style = MarkerStyleController.Style.Default;
		if (isHighlighted)
		{
			style = (flag ? MarkerStyleController.Style.DeadlineSelected : MarkerStyleController.Style.Selected);
		}
		else if (flag)
		{
			style = MarkerStyleController.Style.Deadline;
		}
		styleController.SetStyle(style);
	}

	public void RefreshView()
	{
		IssueViewRefreshData issueViewRefreshData = new IssueViewRefreshData(data);
		labelWho.text = issueViewRefreshData.Assignee;
		labelId.text = issueViewRefreshData.IDCaption;
		labelNum.text = issueViewRefreshData.IdNumCaption;
		contentText.text = issueViewRefreshData.BodyCaption;
		// The stamp view is filled only for stamps. For any other marker it is hidden, and the
		// plain issue icon takes its place.
		if (issueViewRefreshData.IsStamp)
		{
			stampView.Refresh(issueViewRefreshData.StampAbr, issueViewRefreshData.StampColor);
			stampView.SetIsClashStamp(issueViewRefreshData.IsClash);
		}
		stampView.gameObject.SetActive(issueViewRefreshData.IsStamp);
		issueIcon.SetActive(!issueViewRefreshData.IsStamp);
		rfiCaption.SetIsActive(issueViewRefreshData.IsBCFOrRFI);
		rfiCaption.Refresh(issueViewRefreshData.GetRFIOrBCFCaption());
		IssueStatusView issueStatusView = statusView;
		vim.Marker.CustomStatus customStatus = issueViewRefreshData.CustomStatus;
		string arg = customStatus.Name;
		issueStatusView.Refresh(ref arg, issueViewRefreshData.IsStatusAuto);
		priorityView.Refresh(issueViewRefreshData.Priority);
		newIndicatorContainer.SetIsActive(issueViewRefreshData.IsNew);
		// New markers get a medium font in the body; other markers get the regular one.
		contentText.font = (issueViewRefreshData.IsNew ? FontsDef.RobotoMedium : FontsDef.RobotoRegular);
		offlineIconContainer.SetIsActive(issueViewRefreshData.IsOffline);
		// The counter is shown only when there are comment notifications, so a count of zero is
		// never drawn.
		if (issueViewRefreshData.HasCommentNorifications)
		{
			notificationsContent.SetIsActive(true);
			notificationsCaption.text = issueViewRefreshData.UnreadedCommentsCount.ToString();
		}
		else
		{
			notificationsContent.SetIsActive(false);
		}
		if (issueViewRefreshData.Deadline.HasValue)
		{
			deadlineView.Refresh(issueViewRefreshData.Deadline.Value);
		}
		else
		{
			deadlineView.SetIsActive(value: false);
		}
		selectedItemsClickArea.gameObject.SetActive(issueViewRefreshData.HasItemsToShow);
		selectedItemsCaption.text = issueViewRefreshData.SelectedCount.ToString();
		// The custom type icon depends on a global switch; when the switch is off the icon is
		// hidden whatever the marker's type is.
		if (CustomStatusHelper.IssueTypeEnabled.Value)
		{
			var (icon, color) = CustomStatusHelper.GetIssueTypeIconAndColor(CustomStatusHelper.GetCustomTypeName(data));
			RefreshCustomTypeIcon(icon, color);
		}
		else
		{
			HideCustomTypeIcon();
		}
		typeIcon.SetType(issueViewRefreshData.TypeIcon);
	}

	public void RefreshCustomTypeIcon(Sprite icon, Color color)
	{
		customTypeContainer.SetActive(true);
		customTypeIcon.sprite = icon;
		customTypeIcon.color = color;
	}

	public void HideCustomTypeIcon()
	{
		customTypeContainer.SetActive(false);
	}

	public void RefreshIconsLayout()
	{
		iconsLayout.RefreshVisibility();
	}

	public void SetHasSavedAttaches(bool value)
	{
		hasAttachesIcon.SetIsActive(value);
	}

	public void SetHeight(float h)
	{
		rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, h);
	}

	public void RefreshSelectedState(MarkerElement6.State state, bool isSelected, bool canSelect)
	{
		// Any state other than NORMAL shows the checkbox. The checkbox value and its interactable
		// flag are updated only then.
		layoutController.Refresh(state != MarkerElement6.State.NORMAL);
		if (state != MarkerElement6.State.NORMAL)
		{
			checkbox.SetState(isSelected);
			checkbox.SetInteractable(canSelect);
		}
		// The selected-items counter is clickable only in NORMAL state, so in selection mode it
		// cannot open anything.
		selectedItemsClickArea.interactable = state == MarkerElement6.State.NORMAL;
	}

	public void RefreshIsSelected(bool value)
	{
		checkbox.SetState(value);
	}

	private void SelectButtonClickHandler()
	{
		this.onSelectClick?.Invoke();
	}

	private void AreaClicked()
	{
		this.onAreaClicked?.Invoke();
	}

	private void AreaDoubleClicked()
	{
		this.onAreaDoubleClicked?.Invoke();
	}

	private void SelectedItemsClickHandler()
	{
		this.OnSelectedItemsClicked?.Invoke();
	}

	private void UrlClickHandler(string url)
	{
		aux.UnityHelpersShared.OpenURL(url);
	}

	private void FileClickHandler(string file)
	{
		// A failure to preview is only logged, so a bad file link does not break the click
		// handling.
		try
		{
			DocumentHelperShared.Preview(file);
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.Log("Error while opening file: " + file + " " + ex.Message);
		}
	}

	protected virtual void OnOnAreaSelectShiftClicked()
	{
		this.onAreaSelectShiftClicked?.Invoke();
	}

	/// <summary>
	/// Tells single clicks from double clicks by time and by frame. A click counts as a double
	/// click if it comes less than 0.35 s or fewer than 2 frames after the last single click.
	/// </summary>
	private class DoubleClickHandler
	{
		private const float doubleClickDelta = 0.35f;

		private DateTime lastClick;

		private int lastClickFrame;

		public event Action OnClicked;

		public event Action OnDoubleClicked;

		public void ClickHandle()
		{
			double secondsSinceLastClick = (DateTime.Now - lastClick).TotalSeconds;
			int framesSinceLastClick = Time.frameCount - lastClickFrame;
			// Example: a single click at 10.0 s on frame 600, then a click at 10.2 s on frame 612;
			// 0.2 < 0.35, so it is a double click. A double click does not update the stored time
			// and frame, so a third quick click is measured from the same single click. The fields
			// start at their defaults, so the first click is a single click unless Time.frameCount
			// is still below 2.
			if (secondsSinceLastClick < doubleClickDelta || framesSinceLastClick < 2)
			{
				this.OnDoubleClicked?.Invoke();
				return;
			}
			this.OnClicked?.Invoke();
			lastClick = DateTime.Now;
			lastClickFrame = Time.frameCount;
		}
	}

	[Serializable]
	private struct LayoutController
	{
		public int DefaultLeftContainerWidth;

		public int WithCheckboxLeftContainerWidth;

		public GameObject CheckboxContainer;

		public RectTransform LeftContainer;

		public RectTransform RightContainer;

		/// <summary>
		/// The left container's width and the right container's left offset get the same value, so
		/// the two stay side by side. Example: a width of 80 with the checkbox moves the right
		/// container's left edge to 80.
		/// </summary>
		public void Refresh(bool checkboxEnabled)
		{
			CheckboxContainer.SetActive(checkboxEnabled);
			int leftWidth = (checkboxEnabled ? WithCheckboxLeftContainerWidth : DefaultLeftContainerWidth);
			LeftContainer.sizeDelta = new Vector2(leftWidth, LeftContainer.sizeDelta.y);
			RightContainer.offsetMin = new Vector2(leftWidth, RightContainer.offsetMin.y);
		}
	}
}
