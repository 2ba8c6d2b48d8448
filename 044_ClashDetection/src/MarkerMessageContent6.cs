/*
 * Drives a message composer made of a text input field and a scrollable list of attachment items.
 * Init must run before the component is used: it creates the validity property and the attachment
 * list, and subscribes to content-height changes. Each height change resizes the attachment
 * container, shifts the remembered scroll offset and reports the delta through OnHeightChanged.
 * AddAttach and RemoveAttachElement both refresh the container's visibility and the validity flag.
 * Enter presses, pasted clipboard images and edit clicks are passed to listeners through events
 * rather than handled here.
 */
using issue;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MarkerMessageContent6 : MonoBehaviour
{
    public IGetEventedProperty<bool> IsInputDataValid => isInputDataValid;

    /// <summary>
    /// A value of zero or less leaves the attachment container's height uncapped; a positive value
    /// caps the preferred height at that many units.
    /// </summary>
    [SerializeField] float maxHeight = -1f;
    [SerializeField] private MarkerMessageAttach6 attachPrefab;
    [SerializeField] private InputFieldV2 inputField;
    [SerializeField] private ScrollRect scroll;
    [SerializeField] private LayoutElement attachmentsContainerLayout;
    [SerializeField] private Transform attachmentsParent;
    [SerializeField] private GameObject attachmentsContainer;
    [SerializeField] private bool allowControlScrollPosition = true;

    private HeightChangeObserver scrollContentHeightObs;
    private InputDataValid isInputDataValid;
    /// <summary>
    /// Running scroll offset and last seen content height; the height-change handler in Init uses
    /// them to keep the scroll offset in step as content grows or shrinks.
    /// </summary>
    private float lastScrollTopOffset;
    private float lastScrollContentHeight;
    private ChatInputFieldCharLimiter fieldCharLimiter;
    private bool isVerticalScrollbarExists;

    public event Action OnEnterPressed;
    public event Action<Attach> OnEditButtonPressed;
    public event Action<Texture2D> OnTexturePasted;
    public event Action<float> OnHeightChanged;

    /// <summary>
    /// The paste extension offers the image paste path only while the clipboard holds an image. The
    /// char limiter is created here rather than in Init because Update calls it every frame.
    /// </summary>
    private void Awake()
    {
        inputField.KeysHandlers += InputFieldKeysPressedHandler;
        ((InputField)inputField).SetPasteFeatureExtension(() => ClipboardHelper.HasImageToPaste, HandlePasteImageCommand);
        fieldCharLimiter = new ChatInputFieldCharLimiter((InputField)inputField);
        isVerticalScrollbarExists = scroll.verticalScrollbar != null;
    }

    private void Update()
    {
        // The observer is null until Init runs, hence the null-conditional call.
        scrollContentHeightObs?.Tick();
        fieldCharLimiter.Update();

        // On iPhone the scrollbar is kept non-interactable while the field is focused and
        // interactable otherwise, and the setter runs only when the state must flip. Example:
        // field focused and scrollbar interactable gives true != false, so the scrollbar is
        // switched off.
        if (Application.platform == RuntimePlatform.IPhonePlayer && isVerticalScrollbarExists)
        {
            bool isInteractable = GetIsScrollSliderInteractable();
            if (inputField.isFocused != !isInteractable)
            {
                SetScrollSliderInteractability(!isInteractable);
            }
        }
    }
    /// <summary>
    /// Sets the bottom offset to zero one frame after ScrollToBot is called rather than at the call
    /// itself.
    /// </summary>
    IEnumerator ScrollToBottomNextFrame()
    {
        yield return null;
        UIHelperShared.SetBottomOffset(scroll, 0);
    }

    public void Init()
    {
        isInputDataValid = new InputDataValid();
        attaches = new List<MarkerMessageAttach6>();


        scrollContentHeightObs = new HeightChangeObserver(scroll.content);
        // Example: with maxHeight 150 and content growing from 200 to 260, the container's
        // preferred height becomes 150, the delta is 60, the stored top offset grows by 60 and 60
        // is reported to listeners.
        scrollContentHeightObs.OnChanged += () =>
        {
            float contentHeight = scroll.content.rect.height;
            if (maxHeight > 0)
            {
                contentHeight = Mathf.Min(maxHeight, contentHeight);
            }
            attachmentsContainerLayout.preferredHeight = contentHeight;
            float newHeightDelta = scroll.content.rect.height - lastScrollContentHeight;
            lastScrollTopOffset += newHeightDelta;
            lastScrollContentHeight = scroll.content.rect.height;

            if (allowControlScrollPosition)
            {
                UIHelperShared.SetTopOffset(scroll, lastScrollTopOffset);
            }
            OnHeightChanged?.Invoke(newHeightDelta);
        };

        // Run once here so the container visibility and the validity flag start from the empty
        // attachment list.
        AttachesListChangedHandler();

        inputField.onValueChanged.AddListener((v) => InputFieldValueChangedHandler(v));
    }

    bool GetIsScrollSliderInteractable()
    {
        return scroll.verticalScrollbar.interactable;
    }
    void SetScrollSliderInteractability(bool interactable)
    {
        scroll.verticalScrollbar.interactable = interactable;
        // Turning off the handle's raycast target as well keeps touches from reaching the handle
        // while the scrollbar is disabled.
        scroll.verticalScrollbar.handleRect.GetComponent<UnityEngine.UI.Graphic>().raycastTarget = interactable;
    }

    public void ScrollToBot()
    {
        StartCoroutine(ScrollToBottomNextFrame());
    }

    public bool isTextFocused() { return inputField.isFocused; }
    public void SetFocusOnText() { inputField.OnSelect(new BaseEventData(EventSystem.current)); }
    public void UnfocusText() { inputField.OnDeselect(new BaseEventData(EventSystem.current)); }

    /// <summary>
    /// Null until Init creates it; each entry is the scene instance built from attachPrefab.
    /// </summary>
    public List<MarkerMessageAttach6> attaches { get; private set; }

    /// <summary>
    /// Focus returns to the text field after every added attachment.
    /// </summary>
    public void AddAttach(Attach attachEnvelope)
    {
        MarkerMessageAttach6 attach = CreateAttachObject(attachEnvelope);
        attaches.Add(attach);
        AttachesListChangedHandler();

        SetFocusOnText();
    }

    private MarkerMessageAttach6 CreateAttachObject(Attach attachEnvelope)
    {
        MarkerMessageAttach6 attach = Instantiate(attachPrefab, attachmentsParent);
        attach.Init(attachEnvelope);

        // Edit clicks pass on the original attachment data, not the UI item; the edit button is
        // disabled for types CanEdit rejects.
        attach.editClicked += () => OnEditButtonPressed?.Invoke(attachEnvelope);
        if (!CanEdit(attachEnvelope))
            attach.DisableEditButton();
        
        attach.deleteClicked += () => OnAttachDeleteClicked(attach);

        return attach;
    }
    
    /// <summary>
    /// Only photo and image attachments are editable; every other type returns false.
    /// </summary>
    private bool CanEdit(Attach attachEnvelope)
    {
        switch (attachEnvelope.type)
        {
            case issue.eAttachType.PHOTO:
            case issue.eAttachType.IMG:
                return true;
            default:
                return false;
        }
    }

    public void SetText(string str)
    {
        str ??= string.Empty;
        inputField.text = str;
    }

    public string GetText()
    {
        // Whitespace-only text is reported as empty.
        return string.IsNullOrWhiteSpace(inputField.text) ? string.Empty : inputField.text;
    }

    /// <summary>
    /// Walks backwards because RemoveAttachElement removes entries from the list being iterated.
    /// Afterwards the validity flag reads as no attachments and an empty field, so its value is
    /// false.
    /// </summary>
    public void Clear(bool disposeData)
    {
        for (int i = attaches.Count - 1; i >= 0; i--)
        {
            RemoveAttachElement(attaches[i], disposeData);
        }
        inputField.text = string.Empty;
        isInputDataValid.Clear();
    }

    private void OnAttachDeleteClicked(MarkerMessageAttach6 attach)
    {
        RemoveAttachElement(attach, dispose: true);
    }

    public void RemoveAttachElement(MarkerMessageAttach6 attach, bool dispose)
    {
        // An attachment that is not in the list is only logged; it is neither disposed nor
        // destroyed.
        if (attaches.Remove(attach))
        {
            if (dispose)
                attach.Dispose();
            // Destroy takes effect at the end of the frame in Unity, so detaching first removes
            // the item from its parent's layout right away.
            attach.transform.parent = null;
            Destroy(attach.gameObject);
            AttachesListChangedHandler();
        }
        else
        {
            Debug.LogError("attach not found");
        }
    }

    private void AttachesListChangedHandler()
    {
        attachmentsContainer.SetActive(attaches.Count > 0);
        isInputDataValid.SetHasAttachments(attaches.Count > 0);
    }

    /// <summary>
    /// Enter or keypad Enter is taken as a submit unless the modifiers equal Shift, Control or
    /// Command exactly; those cases are left to the input field. On submit the method returns true
    /// and sets continueEditing to false.
    /// </summary>
    private bool InputFieldKeysPressedHandler(Event e, out bool continueEditing)
    {
        var cachedKeyInput = false;
        continueEditing = true;
        KeyCode keyCode = e.keyCode;
        EventModifiers keyModifiers = e.modifiers;

        if (keyCode == KeyCode.KeypadEnter || keyCode == KeyCode.Return)
        {
            if (!(keyModifiers == EventModifiers.Shift ||
                keyModifiers == EventModifiers.Control ||
                keyModifiers == EventModifiers.Command))
            {
                OnEnterPressed?.Invoke();
                cachedKeyInput = true;
                continueEditing = false;
            }
        }
        return cachedKeyInput;
    }

    void InputFieldValueChangedHandler(string value)
    {
        // Reads inputField.text rather than the passed value to decide whether the field is blank.
        isInputDataValid.SetIsInputFieldEmpty(string.IsNullOrWhiteSpace(inputField.text));
    }

    void HandlePasteImageCommand()
    {
        ClipboardHelper.GetImageToPaste(HandleGotImageToPaste);
    }

    private void HandleGotImageToPaste(Texture2D texture)
    {
        // A null texture is logged and no paste event is raised.
        if (texture == null)
        {
            Debug.LogError("Expected image to paste, but got null");
            return;
        }
        Debug.LogFormat("Received image to paste: {0}x{1}", texture.width, texture.height);
        OnTexturePasted?.Invoke(texture);
    }

    /// <summary>
    /// Value is true when there is at least one attachment or the text is not blank, and is
    /// recomputed after each setter.
    /// </summary>
    private class InputDataValid : EventedProperty<bool>
    {
        private bool hasAttachments;
        private bool inputFieldEmpty;
        
        public void SetHasAttachments(bool value)
        {
            hasAttachments = value;
            Refresh();
        }
        
        public void SetIsInputFieldEmpty(bool value)
        {
            inputFieldEmpty = value;
            Refresh();
        }
        
        public void Clear()
        {
            hasAttachments = false;
            inputFieldEmpty = true;
            Refresh();
        }
        
        private void Refresh()
        {
            Value = hasAttachments || !inputFieldEmpty;
        }
    }
}
