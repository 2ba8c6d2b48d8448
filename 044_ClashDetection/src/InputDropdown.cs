/*
 * Wraps an InputField in a dropdown panel and forwards its text changes and end of editing as
 * events. Opening and closing move focus in and out of the input. SetAllowExpand can keep the
 * panel shut while the input stays usable. The panel height is rebuilt from the content height
 * reported by the owner, plus padding and the no-items and loading rows, and is capped at
 * maxHeight.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InputDropdown : DropdownWithCanvas
{
    [Header("InputDropdown")]
    [SerializeField] private InputField inputField;
    [SerializeField] private Button focusDummy;
    [SerializeField] private VerticalLayoutGroup dropdownContentLayout;
    [SerializeField] private ZText placeholderLabel;
    [SerializeField] private GameObject noItemsHolder;
    [SerializeField] private LayoutElement noItemsLayout;
    [SerializeField] private Graphic[] allowExpandGraphics;
    [SerializeField] private Graphic[] inputGraphics;
    [SerializeField] private float maxHeight;
    [SerializeField] private RectTransform dropdownRT;
    [SerializeField] private GameObject loadingHolder;
    [SerializeField] private LayoutElement loadingLayout;
    [SerializeField] private RawImageAnimation loadingAnim;

    /// <summary>
    /// Set only through SetPreferredContentHeight, and read by RefreshHeight as the base of the
    /// panel height.
    /// </summary>
    private float preferredContentHeight;
    private bool allowExpand;

    public event Action<string> OnInputValueChanged;
    public event Action OnInputDone;

    public string InputValue => inputField.text;
    
    public float ContentSpacing => dropdownContentLayout.spacing;

    public bool InputCanceled => inputField.wasCanceled;

    protected override void Awake()
    {
        base.Awake();

        noItemsLayout.minHeight = noItemsLayout.preferredHeight = HelperV5.UIElementHeight;
        loadingLayout.minHeight = loadingLayout.preferredHeight = HelperV5.UIElementHeight;
        
        inputField.onValueChanged.AddListener(DispatchInputValueChanged);
        inputField.onEndEdit.AddListener(DispatchInputDone);
    }

    /// <summary>
    /// Setting the same state again only refreshes the input's raycast targets. A real change goes
    /// through SetExpandedWithoutInputFocus and then focuses or unfocuses the input.
    /// </summary>
    public override bool Expanded
    {
        get => base.Expanded;
        set
        {
            if (value == Expanded)
            {
                SetInputRaycastable(value);
                return;
            }
            
            SetExpandedWithoutInputFocus(value);
            if (value)
            {
                FocusInput();
            }
            else
            {
                TryUnfocus();
            }
        }
    }

    public void FocusInput()
    {
        inputField.ActivateInputField();
    }
    
    /// <summary>
    /// The input graphics follow the requested value even when allowExpand keeps the panel itself
    /// closed.
    /// </summary>
    public void SetExpandedWithoutInputFocus(bool value)
    {
        SetInputRaycastable(value);
        base.Expanded = allowExpand && value;
        RefreshHeight();
    }

    /// <summary>
    /// Selecting focusDummy afterwards moves the UI selection away from the input.
    /// </summary>
    public void TryUnfocus()
    {
        if (inputField.isFocused)
        {
            inputField.DeactivateInputField();
        }

        if (focusDummy != null)
        {
            focusDummy.Select();
        }
    }

    public void SetPlaceholderCaption(string value)
    {
        placeholderLabel.text = value;
    }

    /// <summary>
    /// SetTextWithoutNotify leaves onValueChanged silent, so captions written by the owner do not
    /// come back as OnInputValueChanged.
    /// </summary>
    public void SetValueCaption(string value)
    {
        inputField.SetTextWithoutNotify(value);
    }

    public void SetNoItemsView(bool visible)
    {
        noItemsHolder.gameObject.SetActive(visible);
        RefreshHeight();
    }

    public void SetIsLoadingView(bool visible)
    {
        loadingHolder.gameObject.SetActive(visible);
        if (visible)
        {
            loadingAnim.Play();
        }
        else
        {
            loadingAnim.Stop();
        }
        RefreshHeight();
    }

    /// <summary>
    /// Turning expansion off while open collapses the dropdown through the Expanded setter, which
    /// also unfocuses the input; the graphics in allowExpandGraphics are shown only while expansion
    /// is allowed.
    /// </summary>
    public void SetAllowExpand(bool allowExpand)
    {
        this.allowExpand = allowExpand;
        if (Expanded &&
            !allowExpand)
        {
            Expanded = false;
        }

        foreach (var graphic in allowExpandGraphics)
        {
            graphic.enabled = allowExpand;
        }
    }

    public void SetPreferredContentHeight(float value)
    {
        preferredContentHeight = value;
        RefreshHeight();
    }

    /// <summary>
    /// The height is the content height plus top and bottom padding, plus one element height each
    /// for the no-items and loading rows when they are active, capped at maxHeight. For example,
    /// content of 120 with padding of 4 and 4 and no extra rows gives 128.
    /// </summary>
    private void RefreshHeight()
    {
        float height = preferredContentHeight;
        RectOffset padding = dropdownContentLayout.padding;
        height += padding.top;
        height += padding.bottom;

        if (noItemsHolder.activeSelf)
        {
            height += HelperV5.UIElementHeight;
        }
        
        if (loadingHolder.activeSelf)
        {
            height += HelperV5.UIElementHeight;
        }

        if (height > maxHeight)
        {
            height = maxHeight;
        }
        
        dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    private void SetInputRaycastable(bool value)
    {
        foreach (var graphic in inputGraphics)
        {
            graphic.raycastTarget = value;
        }
    }

    private void DispatchInputValueChanged(string newValue)
    {
        OnInputValueChanged?.Invoke(newValue);
    }

    private void DispatchInputDone(string newValue)
    {
        OnInputDone?.Invoke();
    }
}
