/*
 * Merges hover state from several SelectableStateProvider components and passes it, with its own
 * interactable flag, to style controllers. The non-generic base subscribes to providers in Awake
 * and to any added later, recomputing hover as the OR of all providers on each change; subclasses
 * do the painting in RefreshStyles. The generic layer adds the controller list and repaints when
 * controllers are added.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using system = System;

namespace ui6.styles
{
    public abstract class SelectableStateAgregatorBase<STYLE_CONTROLLER>: SelectableStateAgregatorBase
    {
        [SerializeField] 
        protected List<STYLE_CONTROLLER> styleControllers;

        public void AddStyleController(STYLE_CONTROLLER controller)
        {
            // Adding repaints all controllers so the new one matches at once; removal does not
            // repaint.
            styleControllers.Add(controller);
            RefreshStyles();
        }

        public void AddStyleControllers(IEnumerable<STYLE_CONTROLLER> controllers)
        {
            styleControllers.AddRange(controllers);
            RefreshStyles();
        }

        public void RemoveStyleController(STYLE_CONTROLLER controller)
        {
            styleControllers.Remove(controller);
        }
    }
    
    public abstract class SelectableStateAgregatorBase : MonoBehaviour
    {
        [SerializeField] protected bool isHover;
        /// <summary>
        /// Set only through SetIsInteractable or the inspector; the providers' interactable state
        /// is not merged in.
        /// </summary>
        [SerializeField] protected bool isInteractable = true;
        
        [SerializeField] 
        protected List<SelectableStateProvider> stateProviders = new List<SelectableStateProvider>();

        private void Awake()
        {
            foreach (SelectableStateProvider provider in stateProviders)
            {
                provider.OnStateChanged += ProviderStateChangedHandler;
            }

            RefreshStateAndStyle();
        }

        /// <summary>
        /// Repaints when field values are edited in the inspector.
        /// </summary>
        private void OnValidate()
        {
            RefreshStyles();
        }

        public void SetIsInteractable(bool value)
        {
            isInteractable = value;
            RefreshStyles();
        }

        public void AddProvider(SelectableStateProvider provider)
        {
            stateProviders.Add(provider);
            provider.OnStateChanged += ProviderStateChangedHandler;

            RefreshStateAndStyle();
        }

        public void RemoveProvider(SelectableStateProvider provider)
        {
            stateProviders.Remove(provider);
            // Removing unsubscribes and recomputes, so a provider that was hovering no longer
            // keeps the merged state true.
            provider.OnStateChanged -= ProviderStateChangedHandler;

            RefreshStateAndStyle();
        }

        private void RefreshStateAndStyle()
        {
            RefreshState();
            RefreshStyles();
        }

        protected void RefreshState()
        {
            // Hover is true if any provider reports it: false and true give true, and no providers
            // give false.
            isHover = false;
            
            foreach (SelectableStateProvider stateProvider in stateProviders)
            {
                isHover |= stateProvider.IsHover;
            }
            
            RefreshStyles();
        }

        protected abstract void RefreshStyles();

        private void ProviderStateChangedHandler()
        {
            RefreshState();
        }
    }
}
