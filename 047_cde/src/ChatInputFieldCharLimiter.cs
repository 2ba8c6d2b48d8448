/*
 * Enforces a length cap on a chat input field. The constructor sets the field's hard limit and
 * subscribes to edits, and each edit pushes a half-second deadline forward. Update must be called
 * every frame; once the deadline passes, it runs the check a single time. Text longer than the cap
 * is shortened by its last character, and a warning is shown.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class ChatInputFieldCharLimiter
{
    private const int CHARACTERS_LIMIT = 8000; 
    private const float VALIDATION_DELAY = 0.5f;

    private InputField inputField;
    private float nextValidationAt;

    public ChatInputFieldCharLimiter(InputField inputField)
    {
        this.inputField = inputField;
        // Sum this with the break line character length.
        inputField.characterLimit = CHARACTERS_LIMIT + 1;
        inputField.onValueChanged.AddListener(ValueChangedHandler);
        ValidateInputField();
    }

    public void Update()
    {
        // -1 means no check is pending. Real time is used, so the delay still runs while the time
        // scale is zero.
        if (nextValidationAt > -1f && nextValidationAt <= Time.realtimeSinceStartup)
        {
            nextValidationAt = -1f;
            ValidateInputField();
        }
    }

    private void ValidateInputField()
    {
        string text = inputField.text;

        if (text.Length > CHARACTERS_LIMIT)
        {
            inputField.DeactivateInputField();
            // Removing a single character is enough only while the field's own limit of 8001 keeps
            // the text at most one over the cap.
            inputField.SetTextWithoutNotify(text.Remove(text.Length - 1));
            SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(UserText.IssueTracker_Chat_MessageTooLong);
        }
    }

    private void ValueChangedHandler(string arg0)
    {
        nextValidationAt = Time.realtimeSinceStartup + VALIDATION_DELAY;
    }
}
