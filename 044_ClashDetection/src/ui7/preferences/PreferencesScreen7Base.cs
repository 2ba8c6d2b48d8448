/*
 * Common base for preference screens. On wake it activates only the option objects meant for the
 * current device type. The IsVisible property becomes canvas toggling plus OnShow and OnHide hooks
 * for subclasses. Subclasses must supply ResetToDefaults.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui7.preferences
{
    public abstract class PreferencesScreen7Base : MonoBehaviour
    {
        [SerializeField]
        private Canvas canvas;
        
        [SerializeField]
        private GameObject[] tabletsOptions;

        [SerializeField]
        private GameObject[] pcOptions;
        
        [SerializeField]
        private ScrollRect scrollRect;
        
        public abstract void ResetToDefaults();

        private bool _isVisible;
        /// <summary>
        /// Setting the same value again does nothing, so the canvas and the hooks react only to a
        /// real change.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                {
                    return;
                }

                _isVisible = value;
                this.OnVisibilityChanged(_isVisible);
            }
        }

        public virtual bool NeedPreview => false;

        /// <summary>
        /// Tablet-only objects are active on tablets and PC-only objects everywhere else; an
        /// unassigned array is skipped.
        /// </summary>
        protected virtual void Awake()
        {
            var isTablet = RuntimePropertiesShared.IsTablet.Value;
            
            if (tabletsOptions is not null)
            {
                foreach (var child in tabletsOptions)
                {
                    child.SetActive(isTablet);
                }
            }
            
            if (pcOptions is not null)
            {
                foreach (var child in pcOptions)
                {
                    child.SetActive(!isTablet);
                }
            }
        }
        
        protected virtual void OnShow() { }
        protected virtual void OnHide() { }
        
        private void OnVisibilityChanged(bool isVisible)
        {
            canvas.enabled = isVisible;
            
            if (isVisible)
            {
                // Each show scrolls back to the top, since a normalized vertical position of 1 is
                // the top of a ScrollRect.
                this.scrollRect.normalizedPosition = Vector2.one;
                this.OnShow();
            }
            else
            {
                this.OnHide();
            }
        }
    }
}
