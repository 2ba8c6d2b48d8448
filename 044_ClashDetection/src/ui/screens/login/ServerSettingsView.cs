/*
 * Lets the user enter a server URL and starts a check of it. The close button hides the view. The
 * apply button, or Enter in the URL field, starts the check. The apply button's enabled state
 * marks whether a check is running: disabling it shows the busy indicator and locks the field, and
 * enabling it reverses both. The error label shows only while its title is non-empty. Visible
 * wraps the holder element's enabled flag.
 */
using System.Collections;
using ui.common;
using ui.text;
using UnityEngine;
using aux;
using iGUI;


namespace ui.screens.login
{
    [RequireComponent(typeof(iGUIElement))]
    public sealed class ServerSettingsView : MonoBehaviour
    {
        [SerializeField] private TextControl serverUrl;
        [SerializeField] private Element indicator;
        [SerializeField] private Element errorMessage;
        [SerializeField] private Element applyButton;
        [SerializeField] private Element closeButton;

        [SerializeField]
        public Element proxyButton;

        private iGUIElement holder;

        public event System.Action<bool> VisibleChanged;

        /// <summary>
        /// All wiring happens once here. It must run before Visible is used, because holder is only
        /// assigned here.
        /// </summary>
        private void Awake()
        {
            holder = GetComponent<iGUIElement>();

            closeButton.clickCallback += () => { Visible = false; };
            applyButton.clickCallback += Check;
            serverUrl.enterKeyCallback += (element) => { Check(); };

            // Each time the holder is enabled, the view resets: the error is cleared, apply is
            // available again and the URL field is emptied.
            holder.enableCallback += (e) =>
            {
                errorMessage.Title = string.Empty;
                applyButton.setEnabled(true);
                serverUrl.Title = string.Empty;
                closeButton.setEnabled(!string.IsNullOrEmpty(serverUrl.Title));
            };
            applyButton.enableCallback += (e) =>
            {
                indicator.setEnabled(false);
                serverUrl.Blocked = false;
            };
            applyButton.disableCallback += (e) =>
            {
                indicator.setEnabled(true);
                errorMessage.Title = string.Empty;
                serverUrl.Blocked = true;
            };
            // Hiding the error label whenever its title is empty lets other code clear the error
            // just by writing an empty string.
            errorMessage.TitleChanged += (title) =>
            {
                var visible = !string.IsNullOrEmpty(title);
                errorMessage.setEnabled(visible);
            };
        }

        public bool Visible
        {
            get
            {
                return holder.enabled;
            }
            set
            {
                // VisibleChanged fires only on a real change, so setting the same value twice
                // raises one event.
                if (holder.enabled == value)
                {
                    return;
                }
                holder.setEnabled(value);
                VisibleChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Reads the field text at the moment of the click or Enter press and hands it to the
        /// coroutine.
        /// </summary>
        private void Check()
        {
            var url = serverUrl.Title;
            IEnumerator coroutine = Verify(url);
            StartCoroutine(coroutine);
        }

        private IEnumerator Verify(string url)
        {
            // Disabling apply first fires its disableCallback: the indicator shows, the old error
            // clears and the field is blocked while the check runs.
            applyButton.setEnabled(false);

            var f = 0.1f;
            yield return new WaitForSeconds(f);
        }

        /// <summary>
        /// Re-enabling apply hides the indicator and unblocks the field through the callbacks set
        /// in Awake. On a failed result the error message is built from the field's current text.
        /// On success the view hides itself.
        /// </summary>
        private void Apply(bool result, string url)
        {
            applyButton.setEnabled(true);
            Debug.Log("url '" + url + "' is valid:" + result);
            // The url argument is replaced here, so the error shows what the field holds now.
            url = serverUrl.Title;
            errorMessage.Title = result ? string.Empty : string.Format(UserText.WrongCloudServer, url);
            if (result == true)
            {
                Visible = false;
            }
        }
    }
}
