/*
 * Builds the per-row view for the activate column. Five flags are set through public setters and
 * combined into a button style, the problem tooltip's enabled state and which icons are visible.
 * Each setter stores its flag and then reruns only the refreshes that read it, so the visuals
 * match the flags whatever order the setters are called in. Clicks on the style button, on the
 * click area and right-clicks on either area are re-raised as the view's own events.
 */
using System;
using ui6;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetElementActivate : BaseView5
{
    [SerializeField] MultiStateButton6 multiStyle;
    [SerializeField] GameObject warningIcon;
    [SerializeField] GameObject isSharedIcon_ShareMode;
    [SerializeField] GameObject isSharedIcon;
    [SerializeField] StaticTooltip staticTooltip;
    [SerializeField] Button clickArea;
    [SerializeField] Image arrowIcon;
    [SerializeField] RectTransform iconLayout;
    [SerializeField] RightClickArea rightClickArea;
    [SerializeField] RightClickArea activateAreaRightClick;

    public event Action OnActivateClick;
    public event Action OnClick;
    public event Action OnRightClick;

    bool isSelected;    
    bool isInnactive;
    bool isBroken;
    bool isShared;
    bool isShareMode;

    // =========================   hooks
    private void Awake()
    {
        multiStyle.OnClick.AddListener(() => { OnActivateClick(); });
        clickArea.onClick.AddListener(() => OnClick?.Invoke());
        // thisContainer comes from BaseView5 and rectTransform below returns it, so it is null
        // until Awake has run.
        thisContainer = transform as RectTransform;
        rightClickArea.onRightClick += () => OnRightClick?.Invoke();
        activateAreaRightClick.onRightClick += () => OnRightClick?.Invoke();
    }

    public RectTransform rectTransform => thisContainer;

    public void SetIsShared(bool value)
    {
        isShared = value;
         RefreshIcons();
    }

    public void SetIsShareMode(bool value)
    {
        isShareMode = value;        
        RefreshStaticTooltipEnableState();
        RefreshIcons();        
    }

    public void SetIsSelected(bool value)
    {
        isSelected = value;        
        RefreshMultiState();
    }
    public void SetInnactive(bool value)
    {
        isInnactive = value;
        RefreshMultiState();
    }

    /// <summary>
    /// Selected takes priority over inactive: neither flag gives state 0, selected gives 1 whatever
    /// isInnactive is, and inactive alone gives 2.
    /// </summary>
    void RefreshMultiState()
    {
        if(!isSelected && !isInnactive)
        {
            multiStyle.SetState(0);
            return;
        }
        if (isSelected) multiStyle.SetState(1); else multiStyle.SetState(2);
        
    }

    public void SetIsBroken(bool value, string problem)
    {
        isBroken = value;        
        RefreshStaticTooltipEnableState();
        staticTooltip.SetText(problem);
        RefreshIcons();
    }

    /// <summary>
    /// The tooltip with the problem text works only for a broken row outside share mode.
    /// </summary>
    void RefreshStaticTooltipEnableState()
    {
        staticTooltip.enabled = (!isShareMode && isBroken);
    }

    /// <summary>
    /// In share mode only the share-mode shared icon can appear. Outside share mode, isBroken picks
    /// the arrow or the warning icon, never both, and the normal shared icon follows isShared.
    /// </summary>
    void RefreshIcons()
    {
        isSharedIcon_ShareMode.SetActive(isShareMode && isShared);

        arrowIcon.gameObject.SetActive(!isShareMode && !isBroken);        
        warningIcon.SetActive(!isShareMode && isBroken);
        isSharedIcon.SetActive(!isShareMode && isShared);
    }
}
