/*
 * A list row for one project member. It runs the base dropdown-item refresh, then shows either a
 * lock icon or a checkbox, a view-access icon, an optional tooltip, and either a role label or a
 * "multiple" label. Right clicks are exposed through an event that forwards to the RightClickArea
 * component.
 */
using System;
using aux;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace clashes
{
  public sealed class ProjectMemberView : DropdownItemBase
  {
    [SerializeField] private RightClickArea rightClickArea = null;

    [Header("Lock elements")]
    [SerializeField] private GameObject checkBoxElement = null;
    [SerializeField] private Image lockIcon = null;

    [Header("Project member info")]
    [SerializeField] private GameObject canViewIcon = null;
    [SerializeField] private GameObject multiplyViewIcon = null;
    [SerializeField] private StaticTooltip accessInfoTooltip = null;

    [Space]
    [SerializeField] private Text clashTestRoleElement = null;
    [SerializeField] private Text roleMultipleElement = null;

    /// <summary>
    /// Add and remove go straight to rightClickArea.onRightClick, so subscribers are stored on that
    /// component, not on this view.
    /// </summary>
    public event Action OnRightClick
    {
      add => rightClickArea.onRightClick += value;
      remove => rightClickArea.onRightClick -= value;
    }

    public void Refresh(string value, bool isSelected, bool isToggled, ProjectMemberCollectionPresenter.CanViewEnum canView, string clashTestRole, string accessInfoText,
      bool isLocked, bool isPassive)
    {
      // A locked row is passed to the base refresh as passive, the same as an explicitly passive
      // one.
      Refresh(value, isSelected, isToggled, isPassive || isLocked);

      lockIcon.gameObject.SetActive(isLocked);
      checkBoxElement.SetActive(!isLocked);

      // CanView shows one icon and Multiply shows the other. Any other value shows neither.
      canViewIcon.gameObject.SetActive(canView == ProjectMemberCollectionPresenter.CanViewEnum.CanView);
      multiplyViewIcon.gameObject.SetActive(canView == ProjectMemberCollectionPresenter.CanViewEnum.Multiply);

      RefreshToolTip(accessInfoTooltip, accessInfoText);

      // A null or empty role hides the role label and shows the "multiple" label instead. Both
      // texts are assigned every time.
      bool isClashTestRoleExists = string.IsNullOrEmpty(clashTestRole) == false;
      clashTestRoleElement.gameObject.SetActive(isClashTestRoleExists);
      clashTestRoleElement.text = clashTestRole;

      roleMultipleElement.gameObject.SetActive(!isClashTestRoleExists);
      roleMultipleElement.text = UserText.multiple;
    }

    private void RefreshToolTip(StaticTooltip tooltip, string message)
    {
      tooltip.Text = message;
      // An empty or null message hides the tooltip object.
      tooltip.gameObject.SetActive(string.IsNullOrEmpty(message) == false);
    }
  }
}
