/*
 * Picks the mouse cursor each frame while enabled. Update classifies the pointer as Over when no
 * UI element is hovered or focused, Pressed while a mouse button is held there, or Default
 * otherwise. Repaint sends CursorManager a cursor only when that state has changed. The component
 * starts disabled: Enable turns polling on and forces one repaint, while Disable forces Default,
 * applies the arrow cursor at once and then stops polling.
 */
using iGUI;
using UnityEngine;

public sealed class CursorArea : MonoBehaviour
{
    [SerializeField]
    public iGUIElement area;

    enum CursorStateEnum { None = -1, Default = 0, Over, Pressed }

    private CursorStateEnum _cursotState = CursorStateEnum.None;

    private bool doesNeedRefresh = false;

    private void Awake()
    {
        enabled = false;
    }

    private void Update()
    {
        CursotState = DetermineCursorState();
        Repaint();
    }

    private CursorStateEnum CursotState
    {
        get => _cursotState;
        set
        {
            if (_cursotState == value)
            {
                return;
            }

            _cursotState = value;
            FireRefreshRequest();
        }
    }

    private CursorStateEnum DetermineCursorState()
    {
        var isFreePlace = !UIHelper.IsAnyElementFocusedOrHovered; ;

        if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
        {
            // Once Pressed, holding a button keeps Pressed even if the pointer moves over a UI
            // element, so a drag across widgets keeps its cursor.
            if (isFreePlace || CursotState == CursorStateEnum.Pressed)
            {
                return CursorStateEnum.Pressed;
            }
        }

        if (isFreePlace)
        {
            return CursorStateEnum.Over;
        }

        return CursorStateEnum.Default;
    }

    private void FireRefreshRequest()
    {
        doesNeedRefresh = true;
    }

    private void Repaint()
    {
        if (!doesNeedRefresh)
        {
            return;
        }

        doesNeedRefresh = false;

        switch (CursotState)
        {
            case CursorStateEnum.Over:
                CursorManager.SetCursor(CursorManager.CURSOR.MOVE_V1);
                break;
            case CursorStateEnum.Pressed:
                CursorManager.SetCursor(CursorManager.CURSOR.MOVE_V2);
                break;
            default:
                CursorManager.SetCursor(CursorManager.CURSOR.ARROW);
                break;
        }
    }

    public void Enable()
    {
        enabled = true;
        FireRefreshRequest();
    }

    public void Disable()
    {
        CursotState = CursorStateEnum.Default;
        Repaint();
        enabled = false;
    }
}
