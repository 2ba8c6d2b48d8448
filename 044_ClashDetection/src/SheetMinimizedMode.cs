/*
 * Sheet mode for a minimized sheet. It reports itself as not visible, hides the bottom toolbar,
 * viewports, links and issue pins, limits pins to the selected one, resets the cursor and
 * subscribes. Exit only unsubscribes.
 */
using UnityEngine;
using cde;
using aux;

public class SheetMinimizedMode : SheetModeBase
{
    public override bool CanCreateIssueFromThisMode => false;
    public override bool IsVisible => false;

    public SheetMinimizedMode(SheetFullscreenLogic.SharedData shared) : base(shared)
    {
        isBottomToolbarVisible.Value = false;
        CursorManager.SetCursor(CursorManager.CURSOR.Arrow);
        RefreshVisibilityAsMinimizedMode();
        Subscribe();
    }

    private void RefreshVisibilityAsMinimizedMode()
    {
        isViewportsVisible.Value = false;
        isLinksVisible.Value = false;
        isIssuesVisible.Value = false;
        issuesShieldsMode.Value = SheetIssuePins.Mode.SHOW_ONLY_SELECTED;
    }

    public override void Exit()
    {
        Unsubscribe();
    }
}
