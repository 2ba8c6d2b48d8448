/*
 * Keyboard navigation for tree controllers. Key presses from the navigation controller are matched
 * against a trigger list that maps the up, down, left, right and activate keys to overridable
 * handlers. The handlers are empty here, for subclasses to fill.
 */
using iGUI;
using UnityEngine;
using UnityEngine.EventSystems;
using input2;
using System.Collections.Generic;

public partial class TreeController
{
    [Header("Keyboard navigation")]
    [SerializeField]
    protected KeyCode leftKey = KeyCode.LeftArrow;
    [SerializeField]
    protected KeyCode rightKey = KeyCode.RightArrow;

    [SerializeField]
    protected KeyCode activateKey = KeyCode.Return;
    [SerializeField]
    protected KeyCode altActivateKey = KeyCode.KeypadEnter;

    List<TriggerData> keyboardNavTriggers = null;
    /// <summary>
    /// Built lazily on the first key press, so the key fields already hold their serialized values.
    /// Activate accepts either of two keys.
    /// </summary>
    void InitKeyboardNavTriggers()
    {
        keyboardNavTriggers = new List<TriggerData> {
            new TriggerData("Up Key", UpKeyPressedHandler, upKey),
            new TriggerData("Down Key", DownKeyPressedHandler, downKey),
            new TriggerData("Left Key", LeftKeyPressedHandler, leftKey),
            new TriggerData("Right Key", RightKeyPressedHandler, rightKey),
            new TriggerData("Activate Key", ActivateKeyPressHandler,
                new HotKeyConfig(activateKey), new HotKeyConfig(altActivateKey))
        };
    }
    protected override void OnKeyPressedHandler(IReusableData inputData)
    {
        if (keyboardNavTriggers == null)
            InitKeyboardNavTriggers();

        Strategy.Consume(inputData, keyboardNavTriggers);
    }

    /// <summary>
    /// Arrow events raised separately by the navigation controller reach the same handlers as the
    /// trigger list.
    /// </summary>
    protected override void OnUpDownArrowPressedHandler(bool down, IReusableData inputData)
    {
        if (down)
            DownKeyPressedHandler();
        else
            UpKeyPressedHandler();
    }

    protected virtual void UpKeyPressedHandler()
    {

    }

    protected virtual void DownKeyPressedHandler()
    {

    }

    protected virtual void RightKeyPressedHandler()
    {

    }

    protected virtual void LeftKeyPressedHandler()
    {

    }

    protected virtual void CenterKeyPressedHandler()
    {

    }

    protected virtual void ActivateKeyPressHandler()
    {

    }
}
