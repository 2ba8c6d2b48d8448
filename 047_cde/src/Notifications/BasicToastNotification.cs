/*
 * Concrete toast that writes a message into a Text and, if a color is given, tints a background
 * Image before showing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Notifications
{
    public sealed class BasicToastNotification : BaseToastNotification
    {
        [SerializeField]
        [Header("Basic")]
        private Text messageText;

        [SerializeField]
        private Image background;


        public void Show(string message, Color backgroundColor)
        {
            messageText.text = message;
            background.color = backgroundColor;

            Show();
        }
        /// <summary>
        /// Leaves the background color as it was set last, or as it is on the prefab.
        /// </summary>
        public void Show(string message)
        {
            messageText.text = message;

            Show();
        }


        protected override void Reset()
        {
            base.Reset();

            messageText = GetComponentInChildren<Text>();
            // GetComponentInChildren looks at this GameObject first, so an Image on the root is
            // picked before any child Image.
            background = GetComponentInChildren<Image>();
        }
    }
}
