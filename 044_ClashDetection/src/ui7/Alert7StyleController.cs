/*
 * Keeps an alert's icon and its colored elements in step with the alert's style. Awake subscribes
 * to the alert's style event and applies the serialized style once. Each later change copies the
 * alert's style and applies it again, and OnValidate does the same in the editor.
 */
using UnityEngine;

namespace ui7
{
    public class Alert7StyleController : MonoBehaviour
    {
        [SerializeField] private Alert7 toast;
        [SerializeField] private Alert7ElementStyleController[] controllers;
        [SerializeField] private AlertStyle style;

        [Header("Icons")] [SerializeField] private GameObject iconInfo;
        [SerializeField] private GameObject iconWarning;
        [SerializeField] private GameObject iconSuccess;
        [SerializeField] private GameObject iconError;

        private void Awake()
        {
            toast.OnStyleChanged += StyleChangedHandler;
            ApplyStyle();
        }

        private void OnValidate()
        {
            ApplyStyle();
        }

        private void StyleChangedHandler()
        {
            style = toast.Style;
            ApplyStyle();
        }

        /// <summary>
        /// Exactly one icon stays active for each of the four known styles, and any other value
        /// hides all four. Each element controller then receives the same style.
        /// </summary>
        private void ApplyStyle()
        {
            iconInfo.SetActive(style == AlertStyle.Info);
            iconWarning.SetActive(style == AlertStyle.Warning);
            iconSuccess.SetActive(style == AlertStyle.Success);
            iconError.SetActive(style == AlertStyle.Error);

            if (controllers == null)
            {
                return;
            }

            foreach (Alert7ElementStyleController c in controllers)
            {
                c.Refresh(style);
            }
        }
    }
}
