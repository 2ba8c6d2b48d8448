/*
 * Moves focus to a target text control when Enter is pressed in this one. On Android the move
 * waits half a second of real time in a coroutine, and a new Enter restarts the wait instead of
 * starting a second one; on other platforms focus moves at once.
 */
using iGUI;
using System.Collections;
using ui.common;
using UnityEngine;

namespace ui.text {
    [RequireComponent(typeof(TextControl))]
    public sealed class iGUIActionSetFocus : MonoBehaviour {
        [SerializeField()]
        private TextControl targetElement;
        private TextControl checkedElement;
        
        private IEnumerator focusRoutine;

        void Start() {
            checkedElement = GetComponent<TextControl>();
            checkedElement.enterKeyCallback += (TextControl e) => {
                if (Application.platform == RuntimePlatform.Android) {
                    if (focusRoutine != null) StopCoroutine(focusRoutine);
                    focusRoutine = FocusWithDelay(0.5f);
                    StartCoroutine(focusRoutine);
                }
                else {
                    targetElement.focus();
                }
            };
        }
        
        private IEnumerator FocusWithDelay(float deayInSeconds)
        {
            yield return new WaitForSecondsRealtime(deayInSeconds);
            targetElement.focus();
            // Cleared so that a later Enter does not try to stop a finished coroutine.
            focusRoutine = null;
        }
	}
}
