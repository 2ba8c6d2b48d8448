/*
 * Extends the base shape drawer with the UI containers and prefabs used to draw markups. Awake
 * packs the line and handle containers, the prefabs and the snapping handle into one
 * MarkupUIData5. GetAuxData refreshes that same object with the current layer type, width and
 * image size before handing it out, so it must run after Awake. Whenever the image rect moves or
 * resizes, the markups container is moved and resized to match it.
 */
using JetBrains.Annotations;
using markup.create;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace markup
{
    public class MarkupsShapeDrawer5WithUI<T> : MarkupShapeDrawer5Base<T> where T : class, IDrawbleMarkup
    {
        [SerializeField] protected RectTransform markupsContainer;
        [SerializeField] private RectTransform markupsContainerLines;
        [SerializeField] private RectTransform markupsContainerHandles;
        [SerializeField] private Image linePrefab;
        [SerializeField] private MarkupHandle5 handlePrefab;
        [SerializeField] private Image snapPrefab;
        [SerializeField] private SnappingSheetHandle5 snappingSheetHandle;
        /// <summary>
        /// Null until SetMarkupsType is called; GetAuxData copies it as it is, null included.
        /// </summary>
        [System.NonSerialized] private MarkupLayerType? layerType = null;
        
        protected float widthPoints = 1000;
		
        private MarkupUIData5 _auxData;

        public void SetMarkupsType(MarkupLayerType layerType)
        {
            this.layerType = layerType;
        }
        
        /// <summary>
        /// Returns the single instance built in Awake, so every caller shares it and sees later
        /// updates.
        /// </summary>
        public IUIData GetAuxData()
        {
            _auxData.layerType = layerType;
            _auxData.widthPoints = widthPoints;
            _auxData.imgSize = currentImageRect.size;
            return _auxData;
        }
        
        protected override void Awake()
        {
            base.Awake();
            _auxData = new MarkupUIData5(markupsContainerLines, linePrefab, 
                markupsContainerHandles, handlePrefab, snapPrefab, snappingSheetHandle);
        }
        
        protected override void HandleRectChanged(bool changedPosition, bool changedSize)
        {
            base.HandleRectChanged(changedPosition, changedSize);
            markupsContainer.anchoredPosition = currentImageRect.position;
            markupsContainer.sizeDelta = currentImageRect.size;
        }
    }
}
