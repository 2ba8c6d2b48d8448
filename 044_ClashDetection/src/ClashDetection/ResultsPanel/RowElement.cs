/*
 * View for one result row built from optional column cells. Awake relays clicks and right-clicks
 * from the row's own click area and from every present column to the row's events, and forwards
 * the status column's dropdown and link events. It also groups the row's button state controller
 * with those of its columns into one GroupButtonsState for hover handling. Selection, view-only
 * mode and lookup by header type then go through the same column set.
 */
using System;
using System.Collections.Generic;
using aux;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ui6;
using Vector2 = UnityEngine.Vector2;

#pragma warning disable CS0649
namespace ClashDetection.ResultsPanel
{
	public class RowElement : MonoBehaviour
	{
		#region Events

		/// <summary>
		/// Raised for clicks on the row area or on any column cell.
		/// </summary>
		public event Action OnClicked;
		public event Action BuildReviewStatusDropdownMenuRequested;
		public event Action OnRightClicked;
		public event Action OnIssueLinkClicked;
		
		[Header("Columns")]
		#endregion

		#region Public Properties

		public LabelColumnElement NumberColumn;
		public IconColumnElement IsManualColumn;
		public ViewpointColumnElement ViewpointColumn;
		public LabelColumnElement CountColumn;
		public StandartColumnElement ClashingStateColumn;
		public StandartColumnElement IsNewColumn;
		public StampPriorityColumnElement PriorityColumn;
		public ReviewStatusColumnElement StatusColumn;
		public LabelColumnElement LevelColumn;
		public LabelColumnElement RoomColumn;
		public LabelColumnElement ZoneColumn;
		public LabelColumnElement AreaColumn;
		public LabelColumnElement SpaceColumn;
		public LabelColumnElement GridColumn;
		public StampColumnElement StampColumn;
		public LabelColumnElement ApproveByColumn;
		public LabelColumnElement  ApproveAtColumn;
		public LabelColumnElement  FoundAtColumn;
		public LabelColumnElement AssigneeColumn;
		public LabelColumnElement DeadlineColumn;

		#endregion

		#region Public Fields

		#endregion

		#region Private Fields

		[Header("Other")]
		[SerializeField]
		private RectTransform RectTransform;

		[SerializeField]
		private MultiStateButton6 StyleController;

		[SerializeField]
		private ButtonStateController ButtonStateController;

		[SerializeField]
		private Button ClickArea;

		[SerializeField]
		private GameObject boldLine;
		
		[SerializeField]
		private RightClickArea rightClickArea;

		private GroupButtonsState groupButtonsState;
		private bool isSelected;
		#endregion

		#region Unity Callbacks

		private void Awake()
		{
			ClickArea.onClick.AddListener(() => OnClicked?.Invoke());
			// StatusColumn is used here without a null check, so it must be assigned.
			StatusColumn.BeforeDropdownOpened += OnBuildReviewStatusDropdownHandler;

			// Cells fire OnClicked and OnRightClicked from their own controls, so relaying them
			// here makes a click anywhere in the row count as a row click.
			foreach (var column in GetEnumerationOfColumns())
			{
				column.OnClicked += () => OnClicked?.Invoke();
				column.OnRightClicked += () => OnRightClicked?.Invoke();
			}
			rightClickArea.onRightClick += () => OnRightClicked?.Invoke();

			StatusColumn.OnLinkClicked += () => OnIssueLinkClicked?.Invoke();
			
			// The row's own controller comes first, and columns whose GetButtonStateController
			// returns null, such as IconColumnElement, are left out.
			List<IStateAggregatorElement> stateAggregatorElements = new List<IStateAggregatorElement>() {ButtonStateController};
			foreach (var column in GetEnumerationOfColumns())
			{
				var cButtonStateController = column.GetButtonStateController();
				if (cButtonStateController != null)
					stateAggregatorElements.Add(cButtonStateController);
			}

			groupButtonsState = new GroupButtonsState(stateAggregatorElements);
		}
		#endregion

		/// <summary>
		/// Обработчик поведения подсветки
		/// </summary>
		public bool IsMouseHover(Vector2 mousePos) => UnityHelpersShared.RectangleContainsUIPoint(RectTransform, mousePos);
		public void SetIsBoldLineEnabled(bool value)
		{
			if (boldLine.activeSelf!=value)
				boldLine.SetActive(value);
		}
		/// <summary>
		/// Adds the whole row as one hover element, or nothing if Awake has not yet built the
		/// group.
		/// </summary>
		public void FillButtonStateControllersList(List<IStateAggregatorElement> list)
		{
			if (groupButtonsState == null)
				return;
			
			list.Add(groupButtonsState);
		}

		/// <summary>
		/// y is negated so that a positive y, measured downward, moves the row down.
		/// </summary>
		public void SetPosition(float x, float y)
		{
			RectTransform.anchoredPosition = new Vector2(x, -y);
		}
		
		public void SetIsViewOnlyMode(bool value)
		{
			foreach (var column in GetEnumerationOfColumns())
				column.SetIsViewOnlyMode(value);
		}

		/// <summary>
		/// Sets the row style to state 1 or 0 and passes the flag to every present column.
		/// </summary>
		public void SetIsSelected(bool value)
		{
			isSelected = value;
			StyleController.SetState(value ? 1 : 0);
			
			foreach (var column in GetEnumerationOfColumns())
				column.SetIsSelected(value);
		}

		private void OnBuildReviewStatusDropdownHandler() => BuildReviewStatusDropdownMenuRequested?.Invoke();
		
		/// <summary>
		/// Null columns are skipped, except ViewpointColumn, AssigneeColumn and DeadlineColumn,
		/// which are yielded unconditionally and so must be assigned. The order differs from the
		/// field order: the stamp and approval columns come before the location columns.
		/// </summary>
		private IEnumerable<ColumnElement> GetEnumerationOfColumns()
		{
			if (NumberColumn != null)
				yield return NumberColumn;
			
			if (IsManualColumn != null)
				yield return IsManualColumn;
			
			yield return ViewpointColumn;

			if (CountColumn != null)
				yield return CountColumn;
			
			if (ClashingStateColumn != null)
				yield return ClashingStateColumn;
			
			if (IsNewColumn != null)
				yield return IsNewColumn;

			if (PriorityColumn != null)
				yield return PriorityColumn;

			if (StatusColumn != null)
				yield return StatusColumn;

			if (StampColumn != null)
				yield return StampColumn;
			
			if (ApproveByColumn != null)
				yield return ApproveByColumn;

			if (ApproveAtColumn != null)
				yield return ApproveAtColumn;
			
			if(FoundAtColumn!=null)
				yield return FoundAtColumn;
			
			if (LevelColumn != null)
				yield return LevelColumn;
			
			if (RoomColumn != null)
				yield return RoomColumn;
			
			if (ZoneColumn != null)
				yield return ZoneColumn;

			if (AreaColumn != null)
				yield return AreaColumn;
			
			if (SpaceColumn != null)
				yield return SpaceColumn;
			
			if (GridColumn != null)
				yield return GridColumn;

			yield return AssigneeColumn;
			
			yield return DeadlineColumn;
		}
			
		/// <summary>
		/// Maps a header type to its column field. The result is null when that field is
		/// unassigned, and any unlisted type logs an error and returns null.
		/// </summary>
		public ColumnElement GetColumnView(eHeaderType type)
		{
			switch (type)
			{
				case eHeaderType.Clashes:
					return CountColumn;
				case eHeaderType.Clashing:
					return ClashingStateColumn;
				case eHeaderType.Group:
					return IsManualColumn;
				case eHeaderType.ApprovedAt:
					return ApproveAtColumn;
				case eHeaderType.ApprovedBy:
					return ApproveByColumn;
				case eHeaderType.New:
					return IsNewColumn;
				case eHeaderType.Number:
					return NumberColumn;
				case eHeaderType.Priority:
					return PriorityColumn;
				case eHeaderType.Stamp:
					return StampColumn;
				case eHeaderType.Status:
					return StatusColumn;
				case eHeaderType.FoundAt:
					return FoundAtColumn;
				case eHeaderType.Level:
					return LevelColumn;
				case eHeaderType.Room:
					return RoomColumn;
				case eHeaderType.Zone:
					return ZoneColumn;
				case eHeaderType.Area:
					return AreaColumn;
				case eHeaderType.Space:
					return SpaceColumn;
				case eHeaderType.Grid:
					return GridColumn;
				case eHeaderType.Viewpoint:
					return ViewpointColumn;
				case eHeaderType.Assignee:
					return AssigneeColumn;
				case eHeaderType.Deadline:
					return DeadlineColumn;
				default:
					Debug.LogError($"Can't get {type} column view");
					return null;
			}
		}
		
		/// <summary>
		/// Presents several button state elements as one: hover is true while any member hovers,
		/// and PassiveRefresh reaches all members.
		/// </summary>
		private class GroupButtonsState : IStateAggregatorElement
		{
			public bool isHover { get; private set; }
			public event Action OnRefresh;

			private List<IStateAggregatorElement> buttons;
			
			public GroupButtonsState(List<IStateAggregatorElement> buttons)
			{
				this.buttons = buttons;
				// Subscribes to every member, so any member's refresh recomputes isHover and then
				// raises OnRefresh.
				foreach (var button in buttons)
					button.OnRefresh += OnRefreshHandler;
			}

			public void PassiveRefresh(bool isHover)
			{
				for (int i = 0; i < buttons.Count; i++)
					buttons[i].PassiveRefresh(isHover);
			}

			/// <summary>
			/// Scans members in order and stops at the first hovering one; with none hovering,
			/// isHover becomes false before OnRefresh fires.
			/// </summary>
			private void OnRefreshHandler()
			{
				isHover = false;
				for (int i = 0; i < buttons.Count; i++)
				{
					if (buttons[i].isHover)
					{
						isHover = true;
						break;
					}
				}
				OnRefresh?.Invoke();
			}
		}
	}
}
