/*
 * Moves keyboard focus on Tab: each listed text control forwards its key presses here, and focus
 * passes to the next active control in array order, wrapping past the end.
 */
using aux;
using UnityEngine;
using ui.common;
using ui.text;

public class iActionTabInput : MonoBehaviour
{
    public TextControl[] textControls;

    void Start()
    {
        if (textControls == null || textControls.Length == 0)
            return;

        foreach (TextControl c in textControls)
            c.keyPressedCallback += OnTabInput;

    }

    void OnTabInput(ui.common.EventWrapper currentEvent)
    {
        // Events already used or ignored, and every key other than Tab, are left alone.
        if (currentEvent.Type == EventType.Used ||
            currentEvent.Type == EventType.Ignore ||
            currentEvent.KeyCode != KeyCode.Tab)
            return;

        TextControl tc = GetNext(FocusManager.Instance.FocusedControl);

        if (tc != null)
            tc.focus();
    }

    TextControl GetNext(TextControl reference)
    {
        for (int i = 0; i < textControls.Length; i++)
            if (textControls[i] == reference)
            {
                // Example: with three controls and the focused one at index 2, j checks 0 and then
                // 1 and stops on reaching 2, so the focused control itself is never returned.
                for (int j = (i == textControls.Length - 1) ? 0 : i + 1;
                         j != i;
                         j = (j == textControls.Length - 1) ? 0 : j + 1)

                    if (textControls[j].Active)
                        return textControls[j];

                return null;
            }


        // Also null when the focused control is not in the list, so Tab then does nothing.
        return null;
    }
}
