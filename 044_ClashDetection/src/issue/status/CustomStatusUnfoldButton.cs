/*
 * Header control that shows either a select prompt or the chosen custom status and forwards clicks
 * on its toggle button through OnClicked. Callers repaint it from outside and call Release to drop
 * all listeners.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;

#nullable enable
namespace issue.status
{
  using CustomStatus = vim.Marker.CustomStatus;

  public sealed class CustomStatusUnfoldButton : UIBehaviour
  {
    [Header("Unfold button")]
    [SerializeField] private RectTransform unfoldView = null!;
    [SerializeField] private ToggleButton6 unfoldButton = null!;

    [Space, SerializeField] private RectTransform selectGroup = null!;
    [SerializeField] private RectTransform titleGroup = null!;
    [SerializeField] private IssueStatusView statusView = null!;

    public RectTransform UnfoldView => unfoldView;

    public event Action? OnClicked;

    protected override void Start()
    {
      // The lambda reads OnClicked at click time, so handlers added later, or cleared by Release,
      // still take effect.
      unfoldButton.OnClick.AddListener(() => OnClicked?.Invoke());
    }

    public void Repaint(CustomStatus? status, bool isUnfolded)
    {
      var hasStatus = status != null;
      selectGroup.gameObject.SetActive(!hasStatus);
      titleGroup.gameObject.SetActive(hasStatus);

      if (hasStatus)
      {
        // statusView is refreshed only for a non-null status, and it stays hidden with the title
        // group otherwise.
        statusView.Refresh(status);
      }
      // The toggle's visual state follows the caller's isUnfolded flag and does not follow its own
      // clicks.
      unfoldButton.SetState(isUnfolded);
    }

    public void Release()
    {
      // Setting the event to null removes every subscriber at once.
      OnClicked = null;
    }
  }
}
