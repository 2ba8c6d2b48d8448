// Written from its caller TextContextMenuTrigger: polled every frame, reports a second left click that comes soon
// enough and close enough to the first one, with the mouse position of that click.
using UnityEngine;

public class DoubleClickDetector
{
    public float MaxInterval = 0.4f;
    public float MaxDistance = 10f;

    private bool waitingForSecond;
    private float firstClickTime;
    private Vector2 firstClickPos;

    public bool CheckForDoubleClick(out Vector2 mouseUiPos)
    {
        mouseUiPos = Input.mousePosition;
        if (!Input.GetMouseButtonDown(0))
            return false;

        var now = Time.unscaledTime;
        if (waitingForSecond && now - firstClickTime <= MaxInterval && Vector2.Distance(firstClickPos, mouseUiPos) <= MaxDistance)
        {
            waitingForSecond = false;
            return true;
        }

        waitingForSecond = true;
        firstClickTime = now;
        firstClickPos = mouseUiPos;
        return false;
    }

    public void AbortTrigger()
    {
        waitingForSecond = false;
    }
}
