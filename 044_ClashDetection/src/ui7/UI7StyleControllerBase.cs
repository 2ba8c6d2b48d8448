/*
 * Base for components that map a state and a style layer onto a list of style controllers.
 * Subclasses work out the state in RefreshState and then call RefreshStyle, which hands the
 * current state and layer to each controller; SetStyleLayer refreshes styles without recomputing
 * the state.
 */
using System.Collections.Generic;
using System.Linq;
using ui7.styles;
using ui7.util;
using UnityEngine;

namespace ui7
{

	public abstract class UI7StyleControllerBase : MonoBehaviour
	{
        [Header("Style controller")]
        [SerializeField] protected List<BaseStyleController> controllers;
        [AfterTextAttrib("Other")][SerializeField] public StatesEnum state;

        /// <summary>
        /// Passed together with state to every controller; stays 0 unless a subclass or
        /// SetStyleLayer changes it.
        /// </summary>
        protected int styleLayer = 0;

        protected abstract void RefreshState();


        public void SetStyleLayer(int layer)
        {
            this.styleLayer = layer;
            RefreshStyle();
        }

        protected virtual void OnValidate()
        {
            RefreshStyle();
        }

        private void OnEnable()
        {
            RefreshState();
        }

        protected virtual void RefreshStyle()
        {
            if (controllers == null)
            {
                return;
            }

            foreach (var controller in controllers)
            {
                controller.Refresh(state, styleLayer);
            }
        }

        /// <summary>
        /// Editor helper that replaces the list with every BaseStyleController found on this object
        /// and its active children.
        /// </summary>
        [ContextMenu("Collect style controllers")]
        private void CollectAllChildStyleControllers()
        {
            controllers = GetComponentsInChildren<BaseStyleController>().ToList();
        }
    }
}
