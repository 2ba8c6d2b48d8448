/*
 * Colours one UI graphic to match a marker's style. The style picks one of four colour schemes,
 * and the hover state picks that scheme's Hover or Default colour. MarkerStyleController calls
 * Refresh on every style or hover change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker
{
    public class MarkerStyleColorElement : MarkerStyleGetter
    {
        [SerializeField]
        private Graphic graphic;
        [SerializeField]
        private ColorSchemeSO defaultScheme;
        [SerializeField]
        private ColorSchemeSO selectedScheme;
        [SerializeField]
        private ColorSchemeSO deadlineScheme;
        [SerializeField]
        private ColorSchemeSO deadlineSelectedScheme;

        /// <summary>
        /// The Passive colour is not read here, so only Hover and Default can appear.
        /// </summary>
        public override void Refresh(MarkerStyleController.Style style, bool isHover)
        {
            ColorSchemeSO usedScheme = GetScheme(style);
            var targetColor = isHover ? usedScheme.Hover : usedScheme.Default;
            graphic.color = targetColor;
        }

        private ColorSchemeSO GetScheme(MarkerStyleController.Style style)
        {
            switch (style)
            {
                case MarkerStyleController.Style.Default:
                    return defaultScheme;
                case MarkerStyleController.Style.Selected:
                    return selectedScheme;
                case MarkerStyleController.Style.Deadline:
                    return deadlineScheme;
                case MarkerStyleController.Style.DeadlineSelected:
                    return deadlineSelectedScheme;
                default:
                    // An unknown style is logged and falls back to the default scheme rather than
                    // leaving the graphic unchanged.
                    Debug.LogError(string.Format("Unhandled style : {0}", style));
                    return defaultScheme;
            }
        }

        /// <summary>
        /// An editor context-menu helper that points all four scheme slots at the default scheme,
        /// making every style look the same until they are reassigned.
        /// </summary>
        [ContextMenu("FillWithFirstScheme")]
        void FillWithFirstScheme()
        {
            selectedScheme = deadlineScheme = deadlineSelectedScheme = defaultScheme;
        }
    }
}
