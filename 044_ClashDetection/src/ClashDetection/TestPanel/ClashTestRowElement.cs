/*
 * Row of the clash test table, holding one column element per header type. Awake gathers every
 * column field into a list and relays each column's click, right-click and double-click events,
 * together with the row's own click areas, into the row's three events. SetIsSelected pushes the
 * selection to the row style and to each column. GetButtonStateControllers collects their state
 * controllers. GetColumnByType finds a column through ClashTestsColumnsHelper.ColumnsData.
 */
using System;
using System.Collections.Generic;
using ClashDetection.ResultsPanel;
using SelInspector;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel
{
  public class ClashTestRowElement : MonoBehaviour
  {
    public event Action OnClicked;
    public event Action OnRightClicked;
    public event Action OnDoubleClicked;

    public AccessColumn AccessColumn;
    public LabelColumnElement ClashesColumn;
    public LabelColumnElement GroupsColumn;
    public StandartColumnElement ClashingColumn;
    public StandartColumnElement ResolvedColumn;
    public StandartColumnElement NewColumn;
    public LabelColumnElement NotReviewedColumn;
    public LabelColumnElement ReviewedColumn;
    public LabelColumnElement OnHoldColumn;
    public LabelColumnElement ApprovedColumn;
    public IconColumnElement ITSyncColumn;
    public IconColumnElement CDStatusColumn;
    public StampPriorityColumnElement PriorityColumn;
    public StampColumnElement StampColumn;
    public IssueCustomTypeColumnElement IssueTypeColumn;
    public LabelColumnElement AssigneeColumn;
    public LabelColumnElement DeadlineColumn;
    public LabelColumnElement IssuesColumn;
    public LabelColumnElement CreatedAtColumn;
    public LabelColumnElement CreatedByColumn;
    public LabelColumnElement ClashDetectionAtColumn;
    public LabelColumnElement ClashDetectionByColumn;
    public LabelColumnElement SyncedWithITAtColumn;
    public LabelColumnElement SyncedWithITByColumn;

    [SerializeField] private RectTransform RectTransform;
    [SerializeField] private MultiStateButton6 StyleController;
    [SerializeField] private ButtonStateController ButtonStateController;
    [SerializeField] private RightClickArea rightClickArea;
    [SerializeField] private DoubleClickButton ClickArea;

    /// <summary>
    /// Filled in Awake. SetIsSelected and GetButtonStateControllers iterate it, so calling them
    /// before Awake runs meets a null list.
    /// </summary>
    private List<IColumnElement> columns;
    
    private bool isSelected;
    
    private void Awake()
    {
      rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
      ClickArea.onClick.AddListener(() => OnClicked?.Invoke());
      ClickArea.onDoubleClick.AddListener(() => OnDoubleClicked?.Invoke());
      
      // A column field left out of this list would not relay its clicks, follow row selection or
      // contribute a state controller.
      columns = new List<IColumnElement>()
      {
        AccessColumn,
        ClashesColumn,
        GroupsColumn,
        ClashingColumn,
        ResolvedColumn,
        NewColumn,
        ITSyncColumn,
        CDStatusColumn,
        PriorityColumn,
        StampColumn,
        IssueTypeColumn,
        AssigneeColumn,
        DeadlineColumn,
        IssuesColumn,
        CreatedAtColumn,
        CreatedByColumn,
        ClashDetectionAtColumn,
        ClashDetectionByColumn,
        SyncedWithITAtColumn,
        SyncedWithITByColumn,
        NotReviewedColumn,
        ReviewedColumn,
        OnHoldColumn,
        ApprovedColumn
      };

      foreach (var column in columns)
      {
        // Relaying the column events means a click on any cell raises the same row event as a
        // click on the row's own areas.
        column.OnClicked += () => OnClicked?.Invoke();
        column.OnRightClicked += () => OnRightClicked?.Invoke();
        column.OnDoubleClicked += () => OnDoubleClicked?.Invoke();
      }
    }

    public void SetPosition(float x, float y)
    {
      // y is negated, so callers pass a downward distance from the anchor.
      RectTransform.anchoredPosition = new Vector2(x, -y);
    }

    public void SetIsSelected(bool value)
    {
      isSelected = value;
      StyleController.SetState(value ? 1 : 0);

      foreach (var col in columns)
      {
        col.SetIsSelected(value);
      }
    }

    public void GetButtonStateControllers(List<IStateAggregatorElement> controllers)
    {
      // Appends to the caller's list without clearing it, so one list can collect controllers from
      // many rows. The row's own controller goes first, and columns returning null are skipped.
      controllers.Add(ButtonStateController);

      foreach (var col in columns)
      {
        var stateController = col.GetButtonStateController();
        if (stateController != null)
        {
          controllers.Add(stateController);
        }
      }
    }

    public IColumnElement GetColumnByType(eHeaderType type)
    {
      // The ColumnsData entry for the type selects the matching field of this row. A type with no
      // entry logs an error and returns null, so callers must handle null.
      if (ClashTestsColumnsHelper.ColumnsData.TryGetValue(type, out var colData))
      {
        return colData.GetColumnField(this);
      }
      
      Debug.LogError($"Unhandled column type {type}");
      return null;
    }
  }
}
