/*
 * Extends the Unity UI InputField so that, while focused, it drains the IMGUI event queue itself.
 * Each key-down goes first to KeysHandlers, which can consume the key and end editing; unhandled
 * keys fall through to the base KeyPressed. It also handles the SelectAll command and strips new
 * lines in single-line mode through its validation hook. DisableDefaultDeactivateFieldBehaviour
 * blocks DeactivateInputField, while ForceDeactivateInputField still ends editing.
 */
using ralveto;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InputFieldV2 : InputField
{
    // Class to describe new behaviour of the input field by listening to user key presses (e.g. Esc, Enter, ArrowUp etc.)
    public delegate bool KeyPressDelegate(Event e, out bool continueEdit);
    /// <summary>
    /// Returns true when the key was handled, and continueEdit false then ends editing. With
    /// several handlers attached, only the last one's return value and out value count.
    /// </summary>
    public KeyPressDelegate KeysHandlers;

    public bool DisableDefaultDeactivateFieldBehaviour = false;

    private Event processingEvent = new Event();

    protected override void Awake()
    {
        base.Awake();
        
        onValidateInput += ValidateInputField;
    }

    public override void OnUpdateSelected(BaseEventData eventData)
    {
        if (!isFocused) return;

        var anyKeysPressed = false;
        // Stops at the first key that finishes editing, leaving later events in the queue; the
        // label is refreshed once after the loop if any key or SelectAll was seen.
        while (Event.PopEvent(processingEvent))
        {
            if (processingEvent.rawType == EventType.KeyDown)
            {
                anyKeysPressed = true;
                if (KeyPressedHandler(processingEvent) == EditState.Finish)
                {
                    ForceDeactivateInputField();
                    break;
                }
            }

            switch (processingEvent.type)
            {
                case EventType.ValidateCommand:
                case EventType.ExecuteCommand:
                    switch (processingEvent.commandName)
                    {
                        case "SelectAll":
                            SelectAll();
                            anyKeysPressed = true;
                            break;
                    }

                    break;
            }
        }

        if (anyKeysPressed)
            UpdateLabel();

        eventData.Use();
    }

    private EditState KeyPressedHandler(Event e)
    {
        var editingContinued = true;
        if (e.isKey
            && TryToHandleKeys(e, out editingContinued))
        {
            return editingContinued ? EditState.Continue : EditState.Finish;
        }

        return base.KeyPressed(e);
    }

    protected virtual bool TryToHandleKeys(Event e, out bool continueEditing)
    {
        // Defaults to true so that a missing handler never ends editing.
        continueEditing = true;
        return KeysHandlers != null && KeysHandlers.Invoke(e, out continueEditing);
    }

    public void ForceDeactivateInputField()
    {
        // Does not go through the overridden DeactivateInputField, so the disable flag does not
        // stop it.
        InnerDeactivateInputField();
    }

    public override void DeactivateInputField()
    {
        if (DisableDefaultDeactivateFieldBehaviour)
            return;

        base.DeactivateInputField();
    }

    /// <summary>
    /// Registered as onValidateInput in Awake; returning '\0' rejects the character.
    /// </summary>
    private char ValidateInputField(string text, int charIndex, char addedChar)
    {
        // Remove all new lines for single line input field
        var validatedChar = multiLine
            ? addedChar
            : HelperV5.InputFieldValidator_RemoveNewLine(text, charIndex, addedChar);
        // Apply the field's own character validation, which is skipped when onValidateInput is set
        return validatedChar == '\0' ? validatedChar : Validate(text, charIndex, validatedChar);
    }
}
