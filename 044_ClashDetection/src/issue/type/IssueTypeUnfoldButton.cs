/*
 * Header control for picking an issue type that shows either an unselected prompt or the chosen
 * type and forwards its toggle button clicks through OnClicked. Callers decide the look through
 * Repaint and call Release to drop all subscribers.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;

#nullable enable
namespace issue.type
{
  using CustomType = vim.Marker.CustomType;

  public sealed class IssueTypeUnfoldButton : UIBehaviour
  {
    [Header("Unfold button")]
    [SerializeField] private RectTransform unfoldView = null!;
    [SerializeField] private ToggleButton6 unfoldButton = null!;

    [Header("Unselected state")]
    [SerializeField] private RectTransform selectGroup = null!;

    [Header("Selected Issue Type")]
    [SerializeField] private RectTransform titleGroup = null!;
    [SerializeField] private IssueTypeView customTypeView = null!;

    public RectTransform UnfoldView => unfoldView;

    public event Action? OnClicked;

    protected override void Start()
    {
      // The lambda reads OnClicked at click time, so later subscriptions still fire.
      unfoldButton.OnClick.AddListener(() => OnClicked?.Invoke());
    }

    public void Repaint(CustomType? customType, bool isUnfolded)
    {
      var hasType = customType != null;
      selectGroup.gameObject.SetActive(!hasType);
      titleGroup.gameObject.SetActive(hasType);

      // customTypeView is refreshed even when the type is null, with an empty string as the second
      // argument, while its title group is hidden.
      customTypeView.Refresh(customType, "");
      unfoldButton.SetState(isUnfolded);
    }

    public void Release()
    {
      // Clears every OnClicked subscriber in one step.
      OnClicked = null;
    }
  }
}
