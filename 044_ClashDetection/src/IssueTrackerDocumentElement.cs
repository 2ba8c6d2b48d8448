/*
 * Shows one document row in a sheet picker: it displays the sheet name, a default-sheet marker and
 * a highlight colour, and passes the button's single and double clicks on as its own events.
 * Refresh must be called to fill the row; Awake wires the button once.
 */
using System;
using issueTracker;
using ui;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class IssueTrackerDocumentElement : BaseView5, ISelectSheetPrefab<IssueTrackerSelectDocumentPanel6.RefreshData>, IViewPrefab
{
	[SerializeField]
	private Image background;

	[SerializeField]
	private DoubleClickButton btn;

	[SerializeField]
	private Text label;

	[SerializeField]
	private Color highlightedColor;

	[SerializeField]
	private GameObject isDefaultSheetObj;

	/// <summary>
	/// Set only by Refresh, so IsToggled reports the highlight that was last drawn and not a state
	/// the row tracks by itself.
	/// </summary>
	private bool isHighlighted;

	public bool IsToggled => isHighlighted;

	public event Action OnClick;

	public event Action OnDoubleClick;

	private void Awake()
	{
		btn.onClick.AddListener(FireClick);
		btn.onDoubleClick.AddListener(FireDoubleClick);
	}

	public void Refresh(IssueTrackerSelectDocumentPanel6.RefreshData data, bool highlighted)
	{
		label.text = data.nameStr;
		isDefaultSheetObj.SetActive(data.IsDefault);
		isHighlighted = highlighted;
		// A row that is not highlighted always goes back to plain white, so the background never
		// keeps an earlier highlight.
		background.color = (isHighlighted ? highlightedColor : Color.white);
	}

	private void FireClick()
	{
		this.OnClick?.Invoke();
	}

	private void FireDoubleClick()
	{
		this.OnDoubleClick?.Invoke();
	}
}
