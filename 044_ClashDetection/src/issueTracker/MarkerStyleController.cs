/*
 * Tracks a marker's style and hover state and pushes both to each registered getter. Hover arrives
 * through the base class Refresh and the style through SetStyle, and each change refreshes every
 * getter with the current pair.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6.styles;

namespace issueTracker
{
    public class MarkerStyleController : BaseSelectableStyleController6
    {
        public enum Style
        {
            Default,
            Selected,
            Deadline,
            DeadlineSelected,
        }

        [SerializeField]
        private MarkerStyleGetter[] getters;

        private bool cachedHover;
        private Style currentStyle;
        /// <summary>
        /// Records that SetStyle has run, so initialisation does not overwrite a style set earlier.
        /// </summary>
        private bool styleChanged;

        protected override void AdditionalInit()
        {
            base.AdditionalInit();
            // The default style is applied at init only if no style was set before.
            if (!styleChanged)
                SetStyle(Style.Default);
        }

        /// <summary>
        /// The interactable flag is ignored; only hover is cached for later style refreshes.
        /// </summary>
        protected override void Refresh(bool isHover, bool isInteractable)
        {
            cachedHover = isHover;
            RefreshStyle();
        }

        public void SetStyle(Style style)
        {
            styleChanged = true;
            currentStyle = style;
            RefreshStyle();
        }

        private void RefreshStyle()
        {
            // With no getters assigned, style and hover changes have no visible effect.
            if (getters == null) return;
            foreach (MarkerStyleGetter f in getters)
                f.Refresh(currentStyle, cachedHover);
        }

        /// <summary>
        /// An editor helper that fills the getters from this object's children, including
        /// inactive-state rules of GetComponentsInChildren.
        /// </summary>
        [ContextMenu("Collect getters")]
        void CollectGetters()
        {
            getters = GetComponentsInChildren<MarkerStyleGetter>();
        }
    }

    public abstract class MarkerStyleGetter : MonoBehaviour
    {
        public abstract void Refresh(MarkerStyleController.Style style, bool isHover);
    }
}
