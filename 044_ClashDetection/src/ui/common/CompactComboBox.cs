/*
 * Combo box that raises decoration elements to front layers while expanded. Awake saves each
 * element's original layer, and every Refresh applies layer 0 or 9 while expanded or restores the
 * saved layer while collapsed, then calls the RefreshExpandButton hook.
 */
using System;
using UnityEngine;
using iGUI;

namespace ui.common
{
    public class CompactComboBox : ComboBox
    {
        [SerializeField] iGUIElement[] decreseLayerElements;
        [NonSerialized] int[] decreseLayerElementsLayers;
        
        [SerializeField] iGUIElement[] increaseLayerElements;
        [NonSerialized] int[] increaseLayerElementsLayers;

        protected override void Awake()
        {
            base.Awake();

            // Selection changes update the button at once, in addition to the refresh request
            // queued by the base class.
            Items.OnSelectedItemWasChanged += item => RefreshExpandButton();

            // обработка layer для декорации элементов
            decreseLayerElementsLayers = new int[decreseLayerElements.Length];
            for (int i = 0; i < decreseLayerElements.Length; i++)
            {
                decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;
            }

            increaseLayerElementsLayers = new int[increaseLayerElements.Length];
            for (int i = 0; i < increaseLayerElements.Length; i++)
            {
                increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
            }
        }

        protected override void Start()
        {
            base.Start();
            // Queues an initial refresh so layers and the button match the state in the first
            // LateUpdate.
            FireRefreshRequest();
        }

        protected virtual void RefreshExpandButton()
        {
        }

        protected override void Refresh()
        {
            base.Refresh();

            // обработка layer для декорации элементов
            for (int i = 0; i < decreseLayerElements.Length; i++)
            {
                var needLayer = Expanded ? 0 : decreseLayerElementsLayers[i];
                decreseLayerElements[i].setLayer(needLayer);
            }

            for (int i = 0; i < increaseLayerElements.Length; i++)
            {
                // Layers must have been captured in Awake, since collapsed elements get their
                // saved values back.
                var needLayer = Expanded ? 9 : increaseLayerElementsLayers[i];
                increaseLayerElements[i].setLayer(needLayer);
            }
            // end обработка layer для декорации элементов

            RefreshExpandButton();
        }
    }
}
