/*
 * Runs a stamp-placement mode in the 3D view: a preview bubble follows the pointer, and a click or
 * a finished drag raises OnCreate with the bubble's position. Escape, the view's Cancel button, a
 * cancelled drag, or releasing both Ctrl keys when finishWhenCtrlUp is set raises OnCancel with
 * the marker to reselect. The constructor shows the bubble, hooks UpdateView to the view's Update
 * event, and switches on the view, the bubble and the scene collision mode. Close undoes both the
 * subscription and the toggles. The three flags clickWasMade, isDraggedFromList and isDraggedOn3d
 * decide on each update whether the bubble keeps tracking the pointer.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CursorLockMode = UnityEngine.CursorLockMode;

public class CreateStampsMode3DPresenter : EmptyGestureHandler2, IStampsMode3DPresenter
{
    /// <summary>
    /// Callers reach these margins only through the explicit interface property below, as a
    /// read-only evented value.
    /// </summary>
    private EventedProperty<RectOffsetStruct> marginsProp = new(new(0, 0, 81, 33));
    IGetEventedProperty<RectOffsetStruct> IStampsMode3DPresenter.Margins => marginsProp;

    /// <summary>
    /// Both events start with no-op handlers, so Invoke works even when nobody has subscribed.
    /// </summary>
    public event Action<MarkerComponent> OnCancel = (_) => { };
    public event Action<Vector3> OnCreate = (_) => { };

    public IStampDataForCreation stamp { get; set; }

    public StampType addToRecent;
    private ICreateStampsMode3DView modeView;
    private SceneStampPositioningGO bubble;
    private bool finishWhenCtrlUp, clickWasMade, isDraggedFromList, isDraggedOn3d;
    private MarkerComponent selectOnCancel;
    private readonly MouseOverStampsUiHandler mouseOverStampsUi;
    private List<TriggerData> triggers;
    public bool IsNavigationAllowed => false;
    public bool IsGestureSystemActive { get; private set; } = true;
    public bool UIShouldBeVisible => true;

    public CreateStampsMode3DPresenter(ICreateStampsMode3DView modeView, SceneStampPositioningGO bubble, IStampDataForCreation stamp, StampType addToRecent, bool finishWhenCtrlUp, MarkerComponent selectOnCancel, MouseOverStampsUiHandler mouseOverStampsUi)
    {
        this.modeView = modeView;
        this.stamp = stamp;
        this.addToRecent = addToRecent;
        this.finishWhenCtrlUp = finishWhenCtrlUp;
        this.selectOnCancel = selectOnCancel;
        this.bubble = bubble;
        this.mouseOverStampsUi = mouseOverStampsUi;

        // Consume passes this trigger list to the strategy, so it must be built before any input
        // arrives.
        InitHotkeys();

        // ShowBubble reassigns stamp and places the bubble at the current mouse position.
        ShowBubble(stamp);

        // SubscribeOnEnter unsubscribes first, so UpdateView and CloseClick are never attached
        // twice.
        SubscribeOnEnter();
        ToggleState(true);

        clickWasMade = false;
        isDraggedFromList = false;
        isDraggedOn3d = false;
    }
    public void Close()
    {
        Unsubscribe();
        ToggleState(false);
    }
    private void ToggleState(bool state)
    {
        bubble.SetVisible(state);
        modeView.ToggleVisible(state);
        Singleton<SceneSheet>.Instance.ToggleCollisionMode(state);
    }
    private void UpdateView()
    {
        UpdateBubblePos();
        // This runs on every Update, so OnCancel keeps firing each update while neither Ctrl key
        // is held, until a subscriber closes the mode.
        if (finishWhenCtrlUp && !Input.GetKey(KeyCode.LeftControl)
                             && !Input.GetKey(KeyCode.RightControl))
        {
            OnCancel.Invoke(selectOnCancel);
        }
    }
    private void UpdateBubblePos()
    {
        Vector2 mousePos = aux.UnityHelpersShared.UiMousePosition;
        // The UI hit test uses the raw pointer position, taken before the finger offset is added,
        // while the bubble is drawn at the offset point.
        var isMouseOver = mouseOverStampsUi.IsMouseOverAnyUi(mousePos);
        if (InputHelper.IsCurrentFingerTouch)
            mousePos += InputHelper.fingerOffsetV2;

        // The checks run in priority order: a 3D drag always shows the bubble, a list drag hides
        // it over UI, and before any click it also hides in the tablet setting. Once a click or
        // finished drag has happened, the bubble stays where it was last placed.
        if (isDraggedOn3d)
        {
            bubble.SetVisible(true);
            SetBubblePos(mousePos);
        }
        else if (isDraggedFromList)
        {
            bubble.SetVisible(!isMouseOver);
            SetBubblePos(mousePos);
        }
        else if (!clickWasMade)
        {
            bubble.SetVisible(!isMouseOver && !HelperV5.UseTabletSetting);
            SetBubblePos(mousePos);
        }
    }

    public bool IsListVisible => true;
    public bool IsFiltersVisible => false;
    public bool IsClick3DHandlerOrBlocker => true;
    public IClicks3DConnection Clicks3DHandler => null;

    private void SubscribeOnEnter()
    {
        // Removing the handlers first keeps a repeated subscribe from adding them twice.
        this.Unsubscribe();
        modeView.Update += UpdateView;
        modeView.Cancel.onClick.AddListener(CloseClick);
    }
    private void Unsubscribe()
    {
        modeView.Update -= UpdateView;
        modeView.Cancel.onClick.RemoveListener(CloseClick);
    }
    private void CloseClick()
    {
        OnCancel.Invoke(selectOnCancel);
    }
    private void Finish()
    {
        // The reported position is wherever the bubble was last placed, not the click point passed
        // to Click.
        OnCreate?.Invoke(bubble.Position);
    }

    public override bool Click(Vector2 mouse)
    {
        // Setting this flag stops UpdateBubblePos from moving the bubble, so it stays at the
        // created location.
        clickWasMade = true;

        bubble.SetVisible(true);
        Finish();
        return true;
    }
    public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        isDraggedOn3d = true;
        return true;
    }
    public override void FinishDrag(bool cancel)
    {
        // The flag is set before branching, so the bubble stops tracking whether the drag is
        // cancelled or completed.
        clickWasMade = true;
        isDraggedOn3d = false;

        if (cancel)
            OnCancel.Invoke(selectOnCancel);
        else
            Finish();
    }

    public void Fill(Input2Log log) { }

    public void StartDragFromList(IStampDataForCreation newStamp)
    {
        // The dragged stamp replaces the current one, and the bubble then follows the pointer
        // while hiding over UI.
        isDraggedFromList = true;
        ShowBubble(newStamp);
    }
    private void ShowBubble(IStampDataForCreation newStamp)
    {
        stamp = newStamp;
        bubble.SetVisible(true);
        bubble.Refresh(newStamp.ABR, ColorsDef.ConvertToColor(newStamp.colorEnum));
        // Unlike UpdateBubblePos, this uses Input.mousePosition directly, with no finger offset.
        SetBubblePos(Input.mousePosition);
    }
    private void SetBubblePos(Vector2 pos)
    {
        bubble.SetPositionScreenPos(pos, 10);
    }

    public void ProcessDragCancelled() { }

    private void InitHotkeys()
    {
        triggers = new List<TriggerData>()
        {
            new TriggerData("Cancel creating mode", CloseClick, new HotKeyConfig(KeyCode.Escape))
        };
    }
    /// <summary>
    /// Triggers are matched first, then all remaining input data is consumed, whether or not a
    /// trigger fired.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }
}
