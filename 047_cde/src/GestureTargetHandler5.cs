/*
 * Acts as a gesture handler that lets a gesture pass on only when the topmost UI raycast hit at
 * the pointer is one of its target graphics, and claims it otherwise. Every gesture start and
 * every one-shot gesture of both handler interfaces goes through ConsumeGesture. The continuation
 * and finish calls do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Pool;

[ExecuteInEditMode]
public class GestureTargetHandler5 : MonoBehaviour, IGestureHandler, IGestureHandler2
{
    [SerializeField]
    protected List<Graphic> targetContainers;

    [SerializeField]
    private List<string> savedNames;

    [System.NonSerialized]
    public List<Graphic> runtimeTargetContainers = new List<Graphic>();

    /// <summary>
    /// With ExecuteInEditMode this also runs in the editor; the serialized targets are copied into
    /// the runtime list, which can then be extended without being saved.
    /// </summary>
    protected virtual void Awake()
    {
        if (targetContainers == null)
        {
            targetContainers = new List<Graphic>();
        }
        if (savedNames == null)
        {
            savedNames = new List<string>();
        }
        runtimeTargetContainers.AddRange(targetContainers);
    }

    void Update()
    {
    }

    #region IGestureHandler2
    bool IGestureHandler2.RightClick(Vector2 mouse) => ConsumeGesture(mouse);
    bool IGestureHandler2.PressPrimary(Vector2 mouse) => ConsumeGesture(mouse);
    void IGestureHandler2.PressUpPrimary() { }

    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        => ConsumeGesture(mouseFrom);

    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }

    void IGestureHandler2.FinishPan() { }

    void IGestureHandler2.FinishDrag(bool canceled) { }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        => ConsumeGesture(mouseFrom);

    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }

    void IGestureHandler2.FinishDragSecondary(bool canceled) { }
    #endregion
    #region IGestureHandler
    public bool ZoomGesture(Vector2 center, float value) => Wheel(center, value);
    public bool Wheel(Vector2 center, float value) => ConsumeGesture(center);

    public bool BlockMouseDown(Vector2 mouse) => ConsumeGesture(mouse);
    public bool Click(Vector2 mouse) => ConsumeGesture(mouse);
    public bool DoubleClick(Vector2 mouse) => ConsumeGesture(mouse);
    public bool Press(Vector2 mouse) => ConsumeGesture(mouse);
    /// <summary>
    /// When hover is claimed, the cursor is set to the eNONE cursor.
    /// </summary>
    public bool Hover(Vector2 mouse)
    {
        if (ConsumeGesture(mouse))
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            return true;
        }
        return false;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) => ConsumeGesture(mouseFrom);
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public void FinishDrag() { }
    #endregion

    /// <summary>
    /// The raycast result is cached per frame, so every gesture asked about in the same frame gets
    /// the answer computed from the first position passed.
    /// </summary>
    private int lastFrameCalculated = -1;
    bool consume;

    private bool ConsumeGesture(Vector2 mouse)
    {
        if (Time.frameCount > lastFrameCalculated)
        {
            lastFrameCalculated = Time.frameCount;
            // Positions arrive in UI space from the gesture system and are converted back to
            // screen space for the raycast.
            mouse = aux.UnityHelpersShared.AdoptUIToScreen(mouse);
            PointerEventData pointerData = new PointerEventData(EventSystem.current) { position = mouse };
            using var _ = CollectionPool<List<RaycastResult>, RaycastResult>.Get(out var results);
            if (EventSystem.current != null)
            {
                EventSystem.current.RaycastAll(pointerData, results);
            }

            var gestureAccepted = false;
            // Only the first raycast hit is checked; with no hits, or no EventSystem,
            // gestureAccepted stays false.
            if (results.Count > 0)
            {
                var firstHit = results[0];
                gestureAccepted = runtimeTargetContainers.Exists(tcon => tcon.gameObject == firstHit.gameObject);
            }

            // Returning true means claiming the gesture, so FeedGesture stops there; the gesture
            // goes on to other handlers only when the pointer is over a target.
            consume = !gestureAccepted;
        }
        return consume;
    }
}
