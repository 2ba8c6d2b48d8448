/*
 * An Alert7 with a close button whose clicks are forwarded through the OnCloseClicked event.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class Toast7 : Alert7
    {
        [SerializeField]
        private Button buttonClose = null;

        public event System.Action OnCloseClicked;

        private void Awake()
        {
            buttonClose.onClick.AddListener(() => OnCloseClicked?.Invoke());
        }
    }
}
