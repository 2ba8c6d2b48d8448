/*
 * Builds the per-row view for the main column, showing the name, a file or folder icon, the expand
 * arrow and indentation by level. Clicks, double-clicks, expand clicks, right-clicks and a
 * per-frame tick are re-raised as events. Selection, drag mode and inactive map to numbered states
 * of one multi-state button. A creation animation blinks a color toggle in a coroutine that
 * StopAnimation ends and resets; BeforeRelease calls it so a pooled view does not keep blinking.
 */
using System;
using System.Collections;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SearchSetElementMain : BaseView5
{
    [SerializeField] LayoutElement leftSpace;    
    public Text Name;
    [SerializeField] Image Icon;
    [SerializeField] Image arrowDown;
    [SerializeField] Image arrowRight;
    [SerializeField] ToggleActive5 arrowToggle;
    [SerializeField] Button arrowButton;
    [SerializeField] RightClickArea rightClickArea;
    [SerializeField] DoubleClickButton clickArea;

    [SerializeField] MultiStateButton6 multiState;

    [SerializeField] Sprite fileIcon;
    [SerializeField] Sprite directoryIcon;
    public SelInspector.ButtonStateController ButtonStateController;

    public event Action OnExpandClick;
    public event Action OnRightClick;
    public event Action OnClick;
    public event Action OnDoubleClick;
    public event Action OnTick;


    public ColorToggle5 animationBack;
    bool isSelected;
    bool isDragged;

    /// <summary>
    /// Handle to the running blink coroutine, null when none runs; both PlayCreatingAnimation and
    /// StopAnimation check it.
    /// </summary>
    Coroutine creatingAnimationCrt;
    private SearchSetPickerData currentData;
    private Action<string> onEndRename;


    private void Awake()
    {
        thisContainer = transform as RectTransform;
        arrowButton.onClick.AddListener(arrowButton_ClickHandler);
        rightClickArea.onRightClick += rightClickHandler;
        clickArea.onClick.AddListener(ClickArea_ClickHandler);
        clickArea.onDoubleClick.AddListener(ClickArea_DoubleClickHandler);
        ClickAreaRT = clickArea.transform as RectTransform;
    }

    public RectTransform ClickAreaRT { get; private set; }

    public RectTransform RectTransform => thisContainer;

    [HideInInspector]
    public RectTransform rectTransform => thisContainer;

    public void PlayCreatingAnimation()
    {
        // The previous blink is stopped first so two coroutines never drive the same background.
        if (creatingAnimationCrt != null) StopAnimation();
        creatingAnimationCrt = StartCoroutine(PlayCreatingAnimationCrt(animationBack, .6f, .13f));
    }

    /// <summary>
    /// delta is half a blink period. With duration .6 and delta .13, step is .26 and count is
    /// RoundToInt(0.47 / 0.26 ≈ 1.81) = 2, so: on, two off/on cycles, a last wait, then off after
    /// about 0.65 s.
    /// </summary>
    private IEnumerator PlayCreatingAnimationCrt(ColorToggle5 toggle, float duration, float delta)
    {
        float step = delta * 2;
        int count = Mathf.RoundToInt((duration - delta) / step);

        toggle.SetState(true);

        for (int i = 0; i < count; i++)
        {
            yield return new WaitForSeconds(delta);
            toggle.SetState(false);
            yield return new WaitForSeconds(delta);
            toggle.SetState(true);
        }
        yield return new WaitForSeconds(delta);
        StopAnimation();
    }

    private void Update()
    {
        // Fires every frame while the component is enabled, so subscribers can poll without an
        // Update of their own.
        OnTick?.Invoke();
    }

    // ============= hooks 

    private void ClickArea_ClickHandler()
    {
        OnClick?.Invoke();
    }
    private void ClickArea_DoubleClickHandler()
    {
        OnDoubleClick?.Invoke();
    }
    private void arrowButton_ClickHandler()
    {
        OnExpandClick?.Invoke();
    }
    private void rightClickHandler()
    {
        OnRightClick?.Invoke();
    }

    public void SetData(SearchSetRowPresenter data)
    {
        Name.text = data.Name;
        UpdateIcon(data.IsFolder, data.isSharedFolder, data.children.Count);
    }

    public void UpdateIcon(bool isFolder, bool isShared, int childCount)
    {
        // Only a folder with at least one child gets an expand arrow; a file never does.
        if (isFolder)
        {
            Icon.sprite = directoryIcon;
            arrowToggle.gameObject.SetActive(childCount > 0);
        }
        else
        {
            Icon.sprite = fileIcon;
            arrowToggle.gameObject.SetActive(false);
        }
    }

    public void SetIsOpenState(bool value)
    {
        if (value)
        {
            arrowDown.gameObject.SetActive(true);
            arrowRight.gameObject.SetActive(false);
        }
        else
        {
            arrowDown.gameObject.SetActive(false);
            arrowRight.gameObject.SetActive(true);
        }
    }

    public void SetLevel(int level)
    {
        // Indentation is 8 units per level, so level 3 gives a left spacer of 24.
        leftSpace.minWidth = level * 8f;
    }

    public void SetArrowVisible(bool value)
    {
        arrowToggle.gameObject.SetActive(value);
    }

    public void SetName(string name)
    {
        Name.text = name;
    }

    public void SetIsSelected(bool value)
    {
        isSelected = value;
        Refresh();
    }

    public void SetIsDraggedMode(bool value)
    {
        isDragged = value;
        Refresh();
    }

    /// <summary>
    /// Selected outranks dragged: 1 for selected, 2 for dragged only, 0 otherwise.
    /// </summary>
    void Refresh()
    {
        if (isSelected) multiState.SetState(1);
        else if (isDragged) multiState.SetState(2);
        else multiState.SetState(0);
    }

    /// <summary>
    /// State 3 is set without changing isSelected or isDragged, so the next SetIsSelected or
    /// SetIsDraggedMode call replaces it.
    /// </summary>
    public void SetInnactive()
    {
        multiState.SetState(3);
    }

    public override void BeforeRelease()
    {
        base.BeforeRelease();
        StopAnimation();
    }

    private void StopAnimation()
    {
        if (creatingAnimationCrt != null)
        {
            StopCoroutine(creatingAnimationCrt);
            creatingAnimationCrt = null;
        }
        // The background is switched off even when no coroutine was running.
        animationBack.SetState(false);
    }
}
