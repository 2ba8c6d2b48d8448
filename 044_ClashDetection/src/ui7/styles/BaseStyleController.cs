/*
 * Maps a UI state and a layer index to a color on one Graphic. Refresh stores both in fields that
 * subclasses read in RefreshColor. The generic subclass picks an entry from a serialized layers
 * array and asks GetColor for that state's color.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
    [ExecuteInEditMode]
    public abstract class BaseStyleController : MonoBehaviour, IStyleController
    {
        [SerializeField] protected Graphic graphic;
        
        protected StatesEnum currentState;
        protected int currentLayer;
        
        protected abstract void RefreshColor();

        protected virtual void Awake()
        {
            RefreshColor();
        }
        
        /// <summary>
        /// The layer defaults to 0. The stored values persist, so later Awake or OnValidate
        /// refreshes reuse them.
        /// </summary>
        public void Refresh(StatesEnum state, int layer = 0)
        {
            currentState = state;
            currentLayer = layer;
            RefreshColor();
        }
    }

    public abstract class BaseStyleController<LAYER> : BaseStyleController
    {
        [SerializeField] protected LAYER[] layers;

        protected abstract Color GetColor(StatesEnum state, LAYER layer);
        
        private void OnValidate()
        {
            if (graphic == null || layers.IsNullOrEmpty())
            {
                return;
            }
            
            RefreshColor();
        }

        protected override void RefreshColor()
        {
            if (layers.IsNullOrEmpty())
            {
                return;
            }

            // Out-of-range layers clamp to the array: with 2 layers, layer 5 uses index 1 and
            // layer -1 uses index 0.
            int layerIndex = Mathf.Clamp(currentLayer, 0, layers.Length - 1);
            graphic.color = GetColor(currentState, layers[layerIndex]);
        }
    }
}
