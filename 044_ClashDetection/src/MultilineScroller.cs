/*
 * Resizes a multiline text field to fit its text and keeps the caret in view inside the scroll
 * view on the same object. Value changes and arrow key presses only set a dirty flag. LateUpdate
 * clears that flag and recomputes the layout at most once per frame, and only while the scroll
 * view and all its containers are enabled.
 */
using System;
using iGUI;
using UnityEngine;


[RequireComponent (typeof(iGUIScrollView))]
public sealed class MultilineScroller : MonoBehaviour
{
    [SerializeField]
    private float minimalElementHeight = 48f;
    
    [SerializeField]
    private ui.text.MultilineField inputElement;

    iGUIScrollView scrollViewElement;
    
    void Awake()
    {
        this.scrollViewElement = this.GetComponent<iGUIScrollView>();

        // With no input field assigned, the &= leaves the component disabled, so Start and
        // LateUpdate never run against a null field.
        base.enabled &= this.inputElement != null;
    }

    GUIContent contentCache = new GUIContent();

    void Start()
    {
        this.inputElement.valueChangeCallback += (sender) => FireDataUpdateRequest();
        this.inputElement.keyPressedCallback += KeyPressedHandler;
    }

    void KeyPressedHandler (ui.common.EventWrapper e)
    {
        if (e.Type != EventType.KeyDown) {
            return;
        }
        KeyCode code = e.KeyCode  ;
        switch (code) {
            case KeyCode.UpArrow:
            case KeyCode.DownArrow:
            case KeyCode.RightArrow:
            case KeyCode.LeftArrow: FireDataUpdateRequest(); break;
            default: break;
        }
    }
    
    bool doesNeedDataUpdate;
    
    void UpdateData()
    {
        if (!doesNeedDataUpdate)
        { return; }

        doesNeedDataUpdate = false;
        
        this.UpdateHeight();
    }

    void UpdateHeight ()
    {
        this.contentCache.text = this.inputElement.Value;
        
        // Height is the styled text height at the field's current width plus the top and bottom
        // margins; for example 30 + 8 + 8 = 46, which the Max below raises to 48 when
        // minimalElementHeight keeps its default.
        var containerHeight =
            this.inputElement.Style.CalcHeight(this.contentCache, this.inputElement.rect.width) +
            this.inputElement.margin.top +
            this.inputElement.margin.bottom;
        
        containerHeight = Mathf.Max (containerHeight, this.minimalElementHeight);
        this.inputElement.setHeight(containerHeight);

        this.scrollViewElement.areaHeight = containerHeight;

        // The caret position is read from the IMGUI TextEditor state stored under the field's
        // control id, and its y becomes the vertical scroll offset.
        var editor = (TextEditor) GUIUtility.GetStateObject(typeof (TextEditor), this.inputElement.Id);
        var cursorPosition = editor.graphicalCursorPos;
        this.scrollViewElement.setVerticalScrollPosition(cursorPosition.y);

        this.scrollViewElement.refreshRect();
    }
    
    void FireDataUpdateRequest()
    {
        doesNeedDataUpdate = true;
    }
                                            
    void LateUpdate()
    {
        if (!iGUIHelper.IsVisible(this.scrollViewElement))
        { return; }

        this.UpdateData();
    }
}
