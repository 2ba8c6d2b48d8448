/*
 * Table cell showing a clash test's access state as a caption, a lock or pen icon and a visual
 * style. Refresh(caption, state) stores the state and picks the icon. SetIsSelected stores the
 * selection. Both then call the private Refresh, which combines the two into an eSelectableStyles
 * value and passes it to StyleController as an int.
 */
using ClashDetection.ResultsPanel;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
  public class AccessColumn : ColumnElement
  {
    private const int Offset = 16 + 16 + 4 + 3;

    [SerializeField] private Image Icon;
    [SerializeField] private Text Caption;
    [SerializeField] private MultiStateButton6 StyleController;
    [SerializeField] private Sprite LockSpr;
    [SerializeField] private Sprite PenSpr;
    [SerializeField] private StaticTooltip tooltip;

    /// <summary>
    /// Member order is the state index passed to StyleController, so reordering members changes
    /// which visual state each case shows.
    /// </summary>
    public enum eSelectableStyles
    {
      Ok,
      BlockedByUser,
      BlockedByUserSelected,
      NoPermission,
      NoPermissionSelected,
      Editing
    };

    private bool isSelected;
    private eAccessState accessState;

    public void SetTooltipCaption(string caption)
    {
      tooltip.SetText(caption);
    }

    public override void SetIsSelected(bool value)
    {
      base.SetIsSelected(value);
      isSelected = value;
      Refresh();
    }

    public void Refresh(string caption, eAccessState state)
    {

      Caption.text = caption;
      accessState = state;
      // Editing and LocalTest get the pen sprite and every other state gets the lock, matching the
      // Editing style chosen in the private Refresh.
      Icon.sprite = (state == eAccessState.Editing || state == eAccessState.LocalTest)
        ? PenSpr
        : LockSpr;

      Refresh();
    }

    private void Refresh()
    {

      // States not listed in the switch fall back to the Ok style.
      eSelectableStyles style = eSelectableStyles.Ok;
      switch (accessState)
      {
        case eAccessState.OK:
          style = eSelectableStyles.Ok;
          break;
        case eAccessState.LockedByUser:
          // Only the locked and no-permission states have selected variants; Ok and Editing look
          // the same whether the row is selected or not.
          style = isSelected ? eSelectableStyles.BlockedByUserSelected : eSelectableStyles.BlockedByUser;
          break;
        case eAccessState.NoPermission:
          style = isSelected ? eSelectableStyles.NoPermissionSelected : eSelectableStyles.NoPermission;
          break;
        case eAccessState.Editing:
        case eAccessState.LocalTest:
          style = eSelectableStyles.Editing;
          break;
      }

      StyleController.SetState((int)style);
    }

    public override void OnWidthChangeHandler()
    {
      // The caption gets the column width minus Offset (39). A width of 100 gives 61, and any
      // width under 39 is clamped to 0.
      var dt = RectTransform.rect.width - Offset;
      dt = Mathf.Max(0, dt);

      Caption.rectTransform.sizeDelta = new Vector2(dt, Caption.rectTransform.sizeDelta.y);
    }
  }
}
