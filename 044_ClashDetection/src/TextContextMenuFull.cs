/*
 * Runs a copy, copy-all and paste context menu drawn in iGUI, with a UI5 blocker rect matching it.
 * Open shows the menu, stores the callbacks, shows only buttons whose action is non-null, sizes
 * the menu to them and hands placement to the layout data. Each LateUpdate watches for a left or
 * right press outside the menu and the safe area, then invokes cancelAction once. Hide drops all
 * callbacks at once but hides only after a short delay, which a new Open cancels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui.common;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class TextContextMenuFull : MonoBehaviour, ITextContextMenuView
{
    /// <summary>
    /// Minimum gap, in iGUI units, kept between the menu and the screen edges.
    /// </summary>
    [SerializeField] private int screenBorderPadding = 4;

    [SerializeField] private iGUIElement container;
    [SerializeField] private iGUIElement innerContainer;

    [Space]
    [SerializeField] private ui.common.Element copyBtn;
    [SerializeField] private ui.common.Element copyAllBtn;
    [SerializeField] private ui.common.Element pasteBtn;

    [Space]
    [SerializeField] private iGUIElement layoutSplitL;
    [SerializeField] private iGUIElement layoutSplitR;

    [Space]
    [SerializeField] private RectTransform ui5Blocker;

    private Action copyAction;
    private Action copyAllAction;
    private Action pasteAction;
    private Action cancelAction;

    /// <summary>
    /// Only one safe area is active at a time: each Layout overload sets its own kind and resets
    /// the other.
    /// </summary>
    private RectTransform safeClickArea;
    private Rect iGuiSafeClickRect;

    private Coroutine foldWithDelayRoutine;
    /// <summary>
    /// A 33 ms delay between Hide and actually hiding the menu.
    /// </summary>
    private readonly WaitForSeconds foldWait = new WaitForSeconds(0.033f);

    public bool IsVisible => container.enabled;

    private void Awake()
    {
        // Wired once; each handler calls whatever action the latest Open stored.
        copyBtn.clickCallback += HandleCopy;
        copyAllBtn.clickCallback += HandleCopyAll;
        pasteBtn.clickCallback += HandlePaste;
    }

    public void Open(ITextContextMenuView.OpenData openData)
    {
        SetVisible(true);

        cancelAction = openData.cancelAction;

        copyAction = openData.copyAction;
        copyAllAction = openData.copyAllAction;
        pasteAction = openData.pasteAction;

        RefreshVisibleElements(openData.copyAction != null, openData.copyAllAction != null,
            openData.pasteAction != null);

        openData.layoutData.LayoutIn(this);
    }

    public void Hide()
    {
        // Callbacks are cleared right away, so a click during the fold delay does nothing.
        foldWithDelayRoutine = StartCoroutine(FoldWithDelay());

        copyAction = null;
        copyAllAction = null;
        pasteAction = null;
        safeClickArea = null;
        iGuiSafeClickRect = Rect.zero;
        cancelAction = null;
    }

    public void Layout(ITextContextMenuView.UI5LayoutData layoutData)
    {
        safeClickArea = layoutData.safeClickArea;
        iGuiSafeClickRect = Rect.zero;

        Vector3 layoutAnchorPosition = layoutData.layoutAnchor.position;
        // The anchor's world position goes through the UI camera to screen space, then into iGUI
        // coordinates, and is shifted by the anchor height before forming the anchor rect.
        Vector2 anchorPosition = UnityHelpersShared.screen2ui3(UnityHelpersShared
            .AdoptScreenToUI(RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera,
                layoutAnchorPosition))) - new Vector2(0f, layoutData.layoutAnchor.rect.height);
        Rect iGuiAnchorRect = new Rect(anchorPosition, layoutData.layoutAnchor.rect.size);

        RepositionByIguiRect(iGuiAnchorRect);
    }

    public void Layout(ITextContextMenuView.iGuiLayoutData layoutData)
    {
        safeClickArea = null;
        iGuiSafeClickRect = layoutData.iGuiSafeClickRect;

        RepositionByIguiRect(layoutData.iGuiLayoutAnchor);
    }

    public bool IsMousePositionInsideContainer()
    {
        return CheckClickInMenu();
    }

    private void RefreshVisibleElements(bool canCopy, bool canCopyAll, bool canPaste)
    {
        copyBtn.enabled = copyBtn.Interactable = canCopy;
        copyAllBtn.enabled = copyAllBtn.Interactable = canCopyAll;
        pasteBtn.enabled = pasteBtn.Interactable = canPaste;

        // The left split follows copy when another button comes after it; the right split sits
        // only between copy-all and paste. For example, copy and paste alone show just the left
        // split.
        layoutSplitL.enabled = canCopy && (canCopyAll || canPaste);
        layoutSplitR.enabled = canCopyAll && canPaste;

        RefreshSizeByVisibleElements();
    }

    private void RefreshSizeByVisibleElements()
    {
        float prefWidth = 0f;

        prefWidth += RefreshPrefButtonWidth(copyBtn);
        prefWidth += RefreshPrefButtonWidth(copyAllBtn);
        prefWidth += RefreshPrefButtonWidth(pasteBtn);

        if (layoutSplitL.enabled)
        {
            // Each split adds its width minus its horizontal margin.
            prefWidth += layoutSplitL.rect.width - layoutSplitL.margin.horizontal;
        }

        if (layoutSplitR.enabled)
        {
            prefWidth += layoutSplitR.rect.width - layoutSplitR.margin.horizontal;
        }

        innerContainer.setWidth(prefWidth);
        container.refreshRect();
        // The UI5 blocker gets the same width as the iGUI menu, so both cover the same area.
        ui5Blocker.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, prefWidth);
    }

    private float RefreshPrefButtonWidth(ui.common.Element button)
    {
        float prefWidth = 0f;

        // Hidden buttons add nothing and keep their previous width.
        if (button.enabled)
        {
            prefWidth += button.EstimateWidth(button.Title);
            prefWidth += button.padding.horizontal;
            button.setWidth(prefWidth);
        }

        return prefWidth;
    }

    private void RepositionByIguiRect(Rect iGuiAnchorRect)
    {
        float finalX = ResolveXPosition(iGuiAnchorRect);
        float finalY = ResolveYPosition(iGuiAnchorRect);

        innerContainer.setPosition(new Vector2(finalX, finalY));

        // Flips the top-based iGUI y into a bottom-based one for the blocker: with screen height
        // 1000, menu height 40 and finalY 100 the blocker sits at 860.
        float ui5PosY = UnityHelpersShared.ui3ScreenHeight - innerContainer.rect.height - finalY;

        ui5Blocker.anchoredPosition = new Vector2(finalX, ui5PosY);
    }

    private float ResolveXPosition(Rect iGuiAnchorRect)
    {
        float currentWidth = innerContainer.rect.width;
        float halfWidth = currentWidth / 2f;
        // Centers the menu on the anchor, then moves it left if it crosses the right padding, or
        // right if it crosses the left one. With screen width 1000, menu width 200 and anchor
        // center 950, the centered 850 overflows and becomes 796.
        float centeredByWidthIguiX = iGuiAnchorRect.center.x - halfWidth;

        float finalX = centeredByWidthIguiX;
        if (centeredByWidthIguiX + currentWidth + screenBorderPadding > UnityHelpersShared.ui3ScreenWidth)
        {
            finalX = UnityHelpersShared.ui3ScreenWidth - currentWidth - screenBorderPadding;
        }
        else if (centeredByWidthIguiX - screenBorderPadding < 0f)
        {
            finalX = screenBorderPadding;
        }

        return finalX;
    }

    private float ResolveYPosition(Rect iGuiAnchorRect)
    {
        float finalY;

        float yMin = iGuiAnchorRect.yMin;
        float yMax = iGuiAnchorRect.yMax;
        float currentHeight = innerContainer.rect.height;
        float halfHeight = currentHeight / 2f;
        // Lowest allowed bottom edge, above the bottom toolbar offset and the padding: for example
        // 1000 - 60 - 4 = 936.
        int properBottomBoundary =
            UnityHelpersShared.ui3ScreenHeight - MainBottomToolbarExpanderer.Instance.BottomiPadOffsetHeight -
            screenBorderPadding;

        // Prefers opening below the anchor, above the bottom toolbar offset. Otherwise it opens
        // above the anchor's top edge if that fits inside the top padding. As a last resort it clamps around
        // the mouse.
        if (yMax + currentHeight < properBottomBoundary)
        {
            finalY = yMax;
        }
        else if (yMin - currentHeight - screenBorderPadding > 0f)
        {
            finalY = yMin - currentHeight;
        }
        else
        {
            Debug.LogError("Can't properly fit TextContextMenuFull by Y coordinate - not enough space");
            // The clamp keeps the top edge between the padding and the last position at which the
            // menu still ends above the boundary.
            finalY = Mathf.Clamp(
                UnityHelpersShared.Ui3MousePosition.y + halfHeight,
                screenBorderPadding,
                properBottomBoundary - currentHeight);
        }

        return finalY;
    }

    private void LateUpdate()
    {
        // Fires once per opening: cancelAction is nulled after use, so later outside clicks do
        // nothing until the next Open.
        if (container.enabled && cancelAction != null && CheckExternalClick())
        {
            cancelAction?.Invoke();
            cancelAction = null;
        }
    }

    private bool CheckExternalClick()
    {
        // Only a left or right press in this frame counts, and any frame with a middle press is
        // ignored.
        if ((!(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))) || Input.GetMouseButtonDown(2))
        {
            return false;
        }

        bool clickInMenu = CheckClickInMenu();

        // The RectTransform area is tested in raw screen coordinates; the iGUI rect is tested in
        // iGUI mouse coordinates, and only when it has a non-zero size.
        bool clickInSafeArea = safeClickArea != null &&
                               UnityHelpersShared.RectangleContainsScreenPoint(safeClickArea, Input.mousePosition);

        bool clickInIGuiSafeArea =
            iGuiSafeClickRect.size.sqrMagnitude > 0f &&
            iGuiSafeClickRect.Contains(UnityHelpersShared.Ui3MousePosition);

        return !clickInMenu && !clickInSafeArea && !clickInIGuiSafeArea;
    }

    private bool CheckClickInMenu()
    {
        Vector2 mousePosition = UnityHelpersShared.Ui3MousePosition;

        return innerContainer.getAbsoluteRectNonScaled().Contains(mousePosition);
    }

    private void HandleCopy()
    {
        copyAction?.Invoke();
    }

    private void HandleCopyAll()
    {
        copyAllAction?.Invoke();
    }

    private void HandlePaste()
    {
        pasteAction?.Invoke();
    }

    #region Visibility Stuff

    private IEnumerator FoldWithDelay()
    {
        // Buttons stop taking clicks at once, while the menu stays drawn for the delay.
        copyBtn.Interactable = false;
        copyAllBtn.Interactable = false;
        pasteBtn.Interactable = false;

        yield return foldWait;

        SetVisible(false);

        foldWithDelayRoutine = null;
    }

    private void SetVisible(bool visible)
    {
        // Opening again during the fold delay stops the pending hide, so the reopened menu stays
        // up.
        if (visible && foldWithDelayRoutine != null)
        {
            StopCoroutine(foldWithDelayRoutine);
            foldWithDelayRoutine = null;
        }

        container.enabled = visible;
        // The iGUI container and the UI5 blocker are shown and hidden together.
        ui5Blocker.gameObject.SetActive(visible);
    }

    #endregion
}
