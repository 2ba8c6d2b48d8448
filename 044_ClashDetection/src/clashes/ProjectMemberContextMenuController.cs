/*
 * A serializable (non-MonoBehaviour) controller for a context menu with three role choices, each
 * raising OnSetRights with a ClashTestRoleEnum. The owner must call Initialize before use, call
 * Update every frame, and pass input to Consume. The menu opens from the expand button at a fixed
 * position, or at a position derived from a screen point via ShowMenu(Vector2). It closes on
 * Escape, on a click outside its rects, or when the expand area stops being interactable.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace clashes
{
  [Serializable] public sealed class ProjectMemberContextMenuController : IToggleConsumer, IConsumer
  {
    [SerializeField] private MultistateArea5 expandElement = null;

    [Header("Context menu")]
    [SerializeField] private Canvas holder = null;

    [Space]
    [SerializeField] private Area5 setAdminRughtsElement = null;
    [SerializeField] private Area5 setClashResultEditorRightsElement = null;
    [SerializeField] private Area5 setNoRightsElement = null;

    /// <summary>
    /// This position is used when the menu is toggled from the expand button, and as the fallback
    /// when converting a screen point fails.
    /// </summary>
    private readonly Vector2 defaultContextMenuAnchoredPosition = new Vector2(0f, -2f);
    private readonly float menuOffset = 18f;

    private RectTransform[] clickRects;
    private IEnumerable<TriggerData> hotkeys;

    public                              event Action<ProjectMember.ClashTestRoleEnum> OnSetRights;

    public void                         Initialize()
    {
      expandElement.Area.onPointerClickWasOccurred += _ => IsExpanded = !IsExpanded;

      setAdminRughtsElement.onPointerClickWasOccurred += _ => OnSetRights?.Invoke(ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator);
      setClashResultEditorRightsElement.onPointerClickWasOccurred += _ => OnSetRights?.Invoke(ProjectMember.ClashTestRoleEnum.TestResultEditor);
      setNoRightsElement.onPointerClickWasOccurred += _ => OnSetRights?.Invoke(ProjectMember.ClashTestRoleEnum.NoRights);

      InitializeHotkeys();
    }

    /// <summary>
    /// Built lazily on first use and then cached. Clicks inside the menu canvas or the expand area
    /// do not count as external clicks.
    /// </summary>
    private RectTransform[]              ClickRects => clickRects ?? (clickRects = new[] { holder.transform as RectTransform, expandElement.Area.transform as RectTransform });

    public bool                         Interectable
    {
      get => expandElement.Area.interactable;
      set => expandElement.Area.interactable = value;
    }

    /// <summary>
    /// Being expanded means the holder Canvas is enabled. The setter returns early when the value
    /// does not change. Opening through it always uses the default anchored position, and it keeps
    /// expandElement.State in sync (1 when open, 0 when closed).
    /// </summary>
    public bool                         IsExpanded
    {
      get => holder.enabled;
      set
      {
        if (IsExpanded == value) return;

        var anchoredPoint = defaultContextMenuAnchoredPosition;

        ShowMenu(value, anchoredPoint);
        expandElement.State = IsExpanded ? 1 : 0;
      }
    }

    /// <summary>
    /// Opens the menu at a point derived from the screen position. Unlike the IsExpanded setter,
    /// this leaves expandElement.State unchanged.
    /// </summary>
    public void                         ShowMenu(Vector2 screenPoint)
    {
      var s2mPoint = screen2menu(screenPoint);
      ShowMenu(true, s2mPoint);
    }

    private void                        ShowMenu(bool isExpanded, Vector2 anchoredPoint)
    {
      holder.enabled = isExpanded;
      if (isExpanded)
      {
        (holder.transform as RectTransform).anchoredPosition = anchoredPoint;

        HelperV5.HackRefreshCanvasPixelPerfect(holder);
      }
    }

    /// <summary>
    /// Because this class is not a MonoBehaviour, Unity will not call this method. The owner must
    /// call it every frame for external clicks and loss of interactability to close the menu.
    /// </summary>
    public void                         Update()
    {
      if (Interectable == false || UnityHelpersShared.CheckExternalClick(ClickRects))
        IsExpanded = false;
    }

    /// <summary>
    /// Converts the screen point into the expand area's local space, moves it right by the menu
    /// width minus a scaled offset, and moves it up by that offset. Example: width 200, ui3Scale 1,
    /// so offset 18, and point (10, -5) becomes (192, 13).
    /// </summary>
    private Vector2                     screen2menu(Vector2 screenPoint)
    {
      var widgetHolderPoint = default(Vector2);
      if (UnityHelpersShared.ScreenPointToLocalPointInRectangle(expandElement.Area.transform as RectTransform, screenPoint, UnityHelpersShared.UICamera, out widgetHolderPoint) == false) return defaultContextMenuAnchoredPosition;

      var holderRect = holder.transform as RectTransform;
      float offset   = menuOffset * UnityHelpersShared.ui3Scale;
      widgetHolderPoint.x += holderRect.rect.width - offset;
      widgetHolderPoint.y += offset;

      return widgetHolderPoint;
    }

    private void                        InitializeHotkeys()
    {
      hotkeys = GetTriggers();
    }

    private IEnumerable<TriggerData>    GetTriggers()
    {
      var items = new List<TriggerData>();

      // Escape collapses the menu. The label is only the text shown in the input log.
      items.Add(new TriggerData("External click", () => IsExpanded = false, new HotKeyConfig(KeyCode.Escape)));

      return items;
    }

    public void                         Consume(IReusableData inputData)
    {
      Strategy.Consume(inputData, hotkeys);
    }

    public void                         Fill(Input2Log log)
    {
      log.Add("ProjectMemberContextMenuController");

      UIHelperShared.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// Reports the consumer as active exactly while the menu is expanded.
    /// </summary>
    bool IToggleConsumer.IsActive => IsExpanded;
  }
}
