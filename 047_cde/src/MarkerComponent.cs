/*
 * Wraps one issue marker and manages the scene object that represents it. That object exists only
 * while creation is allowed and a 3D position can be derived from the shown data. The shown data
 * is the history replacement when one is set, and otherwise the live marker. Visibility and
 * selection are derived properties fed by the constructor's mode flags and three per-marker
 * evented flags. Any change to those flags recomputes both properties, and their handlers push the
 * result onto the object. Update and comment dates and a notification flag are snapshotted so
 * callers can detect changes since the last check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Markers = Markers2;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

public class MarkerComponent
{
    public markup.IssueMarkupPacks selectedMarkups => MarkersHelperShared.GetMarkupsPack(selectedData);
    public markup.IssueMarkupPacks mostRecentMarkups => MarkersHelperShared.GetMarkupsPack(data);
    public vim.Marker data;
    public Vector3? issuePos { get; private set; }
    public Marker.Comment selectedComment { get; private set; }
    public bool HasNotifications => lastCheckedHadNotifications;

    /// <summary>
    /// The replacement marker takes the place of data while history mode is on. Position and the
    /// created object follow selectedData, while status colour, notifications and date checks use
    /// data.
    /// </summary>
    public Marker selectedData => replacement ?? data;
    public bool IsInHistoryMode() => replacement != null;

    private string _guidString = string.Empty;
    public string GuidString
    {
        get
        {
            // The GUID string is cached from data on first read, so later changes to data or a
            // replacement do not update it.
            if (!filledGuidString)
            {
                filledGuidString = true;
                _guidString = data.GUID.ToString();
            }
            return _guidString;
        }
    }

    private SceneIssueBase gameObj;
    private bool hasGameObj;

    private Marker replacement;

    private bool filledGuidString;

    /// <summary>
    /// Notifications stands for comments, markups, simple attachments
    /// isn't related with last viewed time
    /// </summary>
    private bool lastCheckedHadNotifications;

    private IssueGameObjectVisibilityProp gameObjectVisibility;
    private IssueGameObjectSelectedProp gameObjectSelection;

    public EventedProperty<bool> IsPassedFilter = new EventedProperty<bool>();
    public EventedProperty<bool> IsSelectedInMainList = new EventedProperty<bool>();
    public EventedProperty<bool> IsSelectedInStamp3d = new EventedProperty<bool>();

    // we can't change comment date externally here
    // we can't change updated date and data.Commented date pair
    // so we're comparing dates to check if changed but ignoring the value
    private DateTime lastCheckedCommentDate;
    private DateTime lastCheckedUpdateDate;

    private bool canHaveGameObject;

    public MarkerComponent(Marker markerData, IHasValue<bool> hideAllIssues, IHasValue<bool> isShowAllSettingsOn, IHasValue<bool> isIssueTrackerMode, IHasValue<bool> isStamp3dMode)
    {
        this.data = markerData;
        // This call runs before the visibility and selection props exist. It works because
        // canHaveGameObject is still false, so no object is created and nothing reads those props
        // yet.
        this.RefreshIssuePosition();
        this.lastCheckedHadNotifications = MarkersHelperShared.HasAnyNotification(this.data);
        this.lastCheckedCommentDate = this.data.Commented;
        this.lastCheckedUpdateDate = this.data.Updated;

        // Visibility combines the global toggles, the display modes and this marker's filter and
        // selection flags inside the prop.
        this.gameObjectVisibility = new IssueGameObjectVisibilityProp(hideAllIssues, isShowAllSettingsOn, isIssueTrackerMode, isStamp3dMode, IsPassedFilter, IsSelectedInMainList, IsSelectedInStamp3d);
        this.gameObjectVisibility.OnChanged += GameObjectVisibility_OnChanged;

        this.gameObjectSelection = new IssueGameObjectSelectedProp(isIssueTrackerMode, isStamp3dMode, IsSelectedInMainList, IsSelectedInStamp3d);
        this.gameObjectSelection.OnChanged += GameObjectSelection_OnChanged;

        // A change to any of the three per-marker flags recomputes both derived props.
        IsPassedFilter.OnChanged += _ => RefreshVisibilityAndSelection();
        IsSelectedInMainList.OnChanged += _ => RefreshVisibilityAndSelection();
        IsSelectedInStamp3d.OnChanged += _ => RefreshVisibilityAndSelection();
    }
    public void RefreshVisibilityAndSelection()
    {
        this.gameObjectVisibility.Refresh();
        this.gameObjectSelection.Refresh();
    }

    /// <summary>
    /// Passing null returns to the live marker. The position is recomputed from the new shown data,
    /// which can create or destroy the object. An object that already exists is moved rather than
    /// rebuilt.
    /// </summary>
    public void SetReplacementData(Marker newData, Marker.Comment comment)
    {
        this.replacement = newData;
        this.selectedComment = comment;
        this.RefreshIssuePosition();
    }

    public void CreateGameObject()
    {
        this.canHaveGameObject = true;
        this.RefreshGameObject();
    }

    public void DestroyGameObject()
    {
        this.canHaveGameObject = false;
        this.RefreshGameObject();
    }

    public void RefreshIssuePosition()
    {
        // When no position can be derived, RefreshGameObject below destroys any existing object.
        this.issuePos = MarkersHelperShared.TryGetIssue3dPos(this.selectedData);
        this.RefreshGameObject();
    }

    public void SetStatusColor(Marker issue)
    {
        if (this.hasGameObj)
        {
            aux.TypeHelperShared.LogTask("REV-21195");
            // A custom status background colour takes precedence; otherwise the colour for the
            // marker's built-in status is used.
            Color col = CustomStatusHelper.GetCustomStatus(issue)?.BackgroundColor.ToColor() ?? MarkersHelperShared.statuses[issue.Status].color;
            this.gameObj.SetStatusColor(col);
        }
    }

    public bool CheckUpdateDateChanged()
    {
        // The comparison is against the snapshot taken at construction or by
        // RefreshCheckableValuesFromData.
        return this.lastCheckedUpdateDate != this.data.Updated;
    }
    public bool CheckCommentDateChanged()
    {
        return this.lastCheckedCommentDate != this.data.Commented;
    }
    public void RefreshCheckableValuesFromData()
    {
        this.lastCheckedUpdateDate = this.data.Updated;
        this.lastCheckedCommentDate = this.data.Commented;
    }

    /// <summary>
    /// Returns changed or not
    /// </summary>
    public bool RefreshLastCheckedNotifications()
    {
        // Example: the flag was false and the marker now has a comment, so the flag becomes true
        // and the method returns true. A second call with no change returns false.
        bool prevChecked = this.lastCheckedHadNotifications;
        this.lastCheckedHadNotifications = MarkersHelperShared.HasAnyNotification(this.data);
        return prevChecked != this.lastCheckedHadNotifications;
    }

    private void RefreshGameObject()
    {
        // Both conditions must hold: creation is allowed and a position exists.
        bool shouldHaveGameObject = this.canHaveGameObject && this.issuePos != null;
        if (shouldHaveGameObject != this.hasGameObj)
        {
            if (shouldHaveGameObject)
            {
                this.gameObj = CreateGameObj(this);

                // hasGameObj is set before the follow-up calls because colour, visibility and
                // selection refreshes each do nothing while it is false.
                this.hasGameObj = true;
                this.SetStatusColor(this.data);
                this.RefreshMarkerVisible();
                this.RefreshBubbleSelectedView();
                this.gameObj.EnableRendering(Markers.ShouldRenderIssuePins);
            }
            else
            {
                this.gameObj.ToggleSelectView(false);
                UnityEngine.Object.Destroy(this.gameObj.gameObject);
                this.gameObj = null;

                this.hasGameObj = false;
            }
        }
        // This runs on every refresh, so an existing object follows position changes without being
        // rebuilt.
        if (hasGameObj)
        {
            if (this.issuePos != null)
            {
                this.gameObj.transform.position = this.issuePos.Value;
            }
        }
    }

    private static SceneIssueBase CreateGameObj(MarkerComponent component)
    {
        // The prefab is chosen from the shown data. Stamp plus clash gives a clash stamp, stamp
        // alone gives a stamp, clash alone gives a clash, and anything else gives a plain marker.
        // A stamp with Id 42 is named "Stamp 42".
        Marker data = component.selectedData;
        SceneIssueBase toReturn;
        string dataId = data.Id.ToString();
        bool isClash = MarkersHelperShared.IsClash(data);
        if (StampsHelperShared.IsStamp(data))
        {
            if (isClash)
            {
                toReturn = Markers.CreateNewClashStampGO();
                toReturn.name = "ClashStamp " + dataId;
            }
            else
            {
                toReturn = Markers.CreateStampGO();
                toReturn.name = "Stamp " + dataId;
            }
        }
        else if (isClash)
        {
            toReturn = Markers.CreateClashGO();
            toReturn.name = "Clash " + dataId;
        }
        else
        {
            toReturn = Markers.CreateMarkerGO();
            toReturn.name = "Marker " + dataId;
        }
        toReturn.SetIssue(component);
        return toReturn;
    }

    private void GameObjectVisibility_OnChanged(bool obj)
    {
        this.RefreshMarkerVisible();
    }
    /// <summary>
    /// Refresh visibility of gameObj by gameObjectVisibility
    /// </summary> 
    public void RefreshMarkerVisible()
    {
        if (this.hasGameObj)
        {
            this.gameObj.ToggleVisible(this.gameObjectVisibility.Value);
            DisableScreenshot.Call();
        }
    }

    private void GameObjectSelection_OnChanged(bool obj)
    {
        this.RefreshBubbleSelectedView();
    }

    private void RefreshBubbleSelectedView()
    {
        if (hasGameObj)
        {
            this.gameObj.ToggleSelectView(this.gameObjectSelection.Value);
            DisableScreenshot.Call();
        }
    }

    public void SetIsRendering(bool isRendering)
    {
        if (this.hasGameObj)
        {
            this.gameObj.EnableRendering(isRendering);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void ManualUpdate(SceneBuilder sceneBuilder, float? orthoSize)
    {
        // Does nothing without a game object; otherwise it forwards the update with the scene
        // builder and the optional orthographic size.
        if (hasGameObj)
        {
            gameObj.ManualUpdate(sceneBuilder, orthoSize);
        }
    }
}

/// <summary>
/// Pulses a transform's scale around a stored original scale with a coroutine, keeping at most one
/// pulse running at a time.
/// </summary>
public class MarkerPulseAnimation : MonoBehaviour
{
    Vector3 originalScale = Vector3.one;
    Transform tr;
    Coroutine scaleRoutine;

    void Awake()
    {
        tr = transform;
        originalScale = tr.localScale; //on awake we assume current scale is original. Otherwise, like SceneMarkerGO wich can change its scale afterwards - set the prev scale manually
    }

    public void SetOriginalScale(Vector3 originalScale)
    {
        this.originalScale = originalScale;
    }

    public void StartScaleAnimation()
    {
        // Any running pulse is stopped first so that two coroutines never write the scale at once.
        if(scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
        }

        // Pulses between 1x and 1.2x the original scale; with an original of (2,2,2) the peak is
        // (2.4,2.4,2.4).
        scaleRoutine = StartCoroutine(Scale(1, 1.2f, SetScale));
    }

    public void StopScaleAnimation()
    {
        if (scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
            // Restores the original scale only when a pulse was running, so calling it while idle
            // changes nothing.
            SetScale(1);
        }      
    }

    private void SetScale(float scale)
    {
        tr.localScale = originalScale * scale;
    }

    /// <summary>
    /// Runs until stopped: one second easing from scaleFrom to scaleTo, one second back, then one
    /// idle frame. Progress is 1 - timeLeft/duration, so 0.25 s into a phase timeLeft is 0.75 and
    /// progress is 0.25.
    /// </summary>
    public static System.Collections.IEnumerator Scale(float scaleFrom, float scaleTo, Action<float> setScale)
    {
        float duration = 1f;

        while (true)
        {
            //scale to, and then return back
            float animTimeLeft = duration;
            while (animTimeLeft > 0)
            {
                animTimeLeft -= Time.deltaTime;
                var factor = UIHelperShared.easeInOutCubic(scaleFrom, scaleTo, 1 - (animTimeLeft / duration));

                setScale(factor);

                yield return null;
            }
            // On the last frame timeLeft can go below zero and progress can pass 1, so the end
            // value is set exactly here.
            setScale(scaleTo);

            animTimeLeft = duration;
            while (animTimeLeft > 0)
            {
                animTimeLeft -= Time.deltaTime;
                var factor = UIHelperShared.easeInOutCubic(scaleTo, scaleFrom, 1 - (animTimeLeft / duration));
                setScale(factor);
                yield return null;
            }
            setScale(scaleFrom);

            yield return null;
        }
    }
}
