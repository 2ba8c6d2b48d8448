/*
 * Draws issue pin clusters over a 2D sheet container and relays cluster clicks and double clicks
 * as its own events. Subclasses supply RefreshInternal, which receives the current sheet and the
 * container's visible rect. InitInternal must run before any Refresh, because Subscribe and
 * Unsubscribe use the settings property it stores. While the container's rect is moving, the
 * canvas turns off pixel-perfect, and ManualUpdate turns it back on once changes have been quiet
 * for DelayToSetPixelPerfectBack seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto;
using tools;
using aux;

public abstract class BaseSheetIssuePins : MonoBehaviour
{
    /// <summary>
    /// The empty default handlers mean these events are never null.
    /// </summary>
    public event Action<IssueCluster, Vector2> OnClusterClicked = (a, b) => { };
    public event Action<IssueCluster, Vector2> OnClusterDoubleClicked = (a, b) => { };

    [SerializeField]
    private SheetContainer2D sheetContainer;
    [SerializeField]
    protected IssueClustersView2D clustersView;
    [SerializeField]
    private GameObject container;
    [SerializeField]
    private Canvas canvas;

    private IGetEventedProperty<bool> settingsShowIssueIdProp;
    private Project.Sheet currentSheet;
    /// <summary>
    /// Updated on every rect change and read by ManualUpdate to time how long the rect has been
    /// still.
    /// </summary>
    private DateTime lastRectChangedTime = new DateTime();
    private const double DelayToSetPixelPerfectBack = 0.2f;

    protected abstract void RefreshInternal(Project.Sheet sheet, in Rect currentRect, bool delayClusterisationResults);

    private bool useSmallPins;
    private bool isVisible = false;
    public bool Visible
    {
        get { return isVisible; }
        set
        {
            isVisible = value;
            container.SetActive(isVisible);

            if (isVisible)
            {
                clustersView.ReactivateSelectedClusterAnimation();
            }
        }
    }
    protected void InitInternal(IGetEventedProperty<bool> settingsShowIssueIdProp)
    {
        this.settingsShowIssueIdProp = settingsShowIssueIdProp;
        clustersView.Init();
        clustersView.OnClusterClicked += ClustersView_OnClusterClicked;
        clustersView.OnClusterDoubleClicked += ClustersView_OnClusterDoubleClicked;
        sheetContainer.OnRectChanged += SheetContainerOnRectChanged;
    }

    public void ManualUpdate()
    {
        if (!canvas.pixelPerfect && (DateTime.Now - lastRectChangedTime).TotalSeconds > DelayToSetPixelPerfectBack)
        {
            canvas.pixelPerfect = true;
        }
    }

    public void SetUseSmallPins(bool useSmallPins, bool refreshView)
    {
        this.useSmallPins = useSmallPins;

        if (refreshView)
        {
            RefreshClusterView();
        }
    }

    /// <summary>
    /// Clears first when forced, when the sheet goes from set to null, or when the UUID changes;
    /// refreshing the same sheet keeps the existing clusters.
    /// </summary>
    public virtual void Refresh(Project.Sheet sheetDoc, bool forceClear, bool delayClusterisationResults)
    {
        if (forceClear
           || (currentSheet != null && sheetDoc == null)
           || (currentSheet != null && sheetDoc != null && currentSheet.UUID != sheetDoc.UUID))
        {
            Clear();
        }

        Subscribe();
        currentSheet = sheetDoc;

        RefreshInternal(currentSheet, sheetContainer.CurrentRect, delayClusterisationResults);
    }

    public void Refresh(bool delayClusterisationResults = false)
    {
        RefreshInternal(currentSheet, sheetContainer.CurrentRect, delayClusterisationResults);
    }

    public void Clear()
    {
        Unsubscribe();

        clustersView.Clear();
        currentSheet = null;
    }

    /// <summary>
    /// Only a size change rebuilds the clusters for the new zoom; a pure move just suspends
    /// pixel-perfect.
    /// </summary>
    protected virtual void SheetContainerOnRectChanged(bool positionChanged, bool sizeChanged)
    {
        lastRectChangedTime = System.DateTime.Now;

        if (isVisible)
        {
            canvas.pixelPerfect = false;
        }

        if (sizeChanged)
        {
            RefreshClusterView();
        }
    }

    /// <summary>
    /// Filter changes or a change to every position force a full refresh. Otherwise issues flagged
    /// with any of four field bits are re-clustered, or the view is updated incrementally, and any
    /// single position change still ends in a full refresh.
    /// </summary>
    public void HandleMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
    {
        if (currentSheet == null)
        {
            return;
        }

        if (allIssuesPositionChanged
            || changes.Exists(ch => ch.filteredChanged))
        {
            Refresh(currentSheet, true, false);
            return;
        }

        List<MarkerComponent> majorChangedMarks = changes
            .FindAll(ch => (((long)ch.fields & (1L << 4)) != 0) || (((long)ch.fields & (1L << 23)) != 0) || (((long)ch.fields & (1L << 24)) != 0) || (((long)ch.fields & (1L << 36)) != 0))
            .ConvertAll(change => change.issue);

        if (majorChangedMarks.Any())
        {
            clustersView.RefreshClustersViewDueToIssuesChange(majorChangedMarks);
        }
        else
        {
            clustersView.MarkersChangeHandler(changes);
        }

        if (changes.Exists(ch => ch.positionChanged))
        {
            Refresh(currentSheet, true, false);
        }
    }

    /// <summary>
    /// Unsubscribing first keeps the handler attached once when Refresh runs repeatedly.
    /// </summary>
    protected virtual void Subscribe()
    {
        Unsubscribe();

        aux.TypeHelperShared.SetHandlerAndCall(settingsShowIssueIdProp, ShowIssueIDs_OnChanged);
    }

    protected virtual void Unsubscribe()
    {
        settingsShowIssueIdProp.OnChanged -= ShowIssueIDs_OnChanged;
    }

    private void ClustersView_OnClusterClicked(IssueCluster cluster, Vector2 pos)
    {
        OnClusterClicked?.Invoke(cluster, pos);
    }
    private void ClustersView_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        OnClusterDoubleClicked?.Invoke(cluster, pos);
    }

    private void ShowIssueIDs_OnChanged(bool value)
    {
        clustersView.SetIsAllIssuesIDVisible(value);
    }

    private void RefreshClusterView()
    {
        clustersView.HandleZoomChanged(sheetContainer.CurrentRect, useSmallPins);
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not skip the next item. Example: full ids [A,B,C] with
    /// visible [B] leaves [B].
    /// </summary>
    public static void IntersectLists<T>(List<IssueSheetCache.MarkerCreateData> fullSheetList, List<T> visibleList, Func<T, IssueClashId> getIDFunc)
    {
        for (int ii = fullSheetList.Count - 1; ii >= 0; ii--)
        {
            IssueClashId issueItemToCheck = fullSheetList[ii].GetId();

            if (!visibleList.Exists(visibleItem => getIDFunc(visibleItem) == issueItemToCheck))
            {
                fullSheetList.RemoveAt(ii);
            }
        }
    }
}
