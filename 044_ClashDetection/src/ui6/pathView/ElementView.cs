/*
 * Shows one clickable path element with an icon and caption, and reports hover changes through
 * OnMouseOverChanged. Awake wires the button once and Refresh later swaps the sprite, text and
 * callback. GetPrefWidth and SetLayoutWidth let a caller measure a caption and then fix the
 * element's layout width to it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui6.pathView
{
    public class ElementView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private LayoutElement layoutElement;
        
        [SerializeField] private RectTransform container;
        [SerializeField] private Image icon;
        [SerializeField] private Text caption;
        [SerializeField] private Button clickArea;

        /// <summary>
        /// Space in front of the caption text that GetPrefWidth adds to the measured text width.
        /// </summary>
        [SerializeField, Space()] private float beforeCaptionAreaWidth = 28;

        public LayoutElement LayoutElement => layoutElement;

        private Action clickHandler;

        private bool mouseOver { get; set; }
        
        public event Action<bool> OnMouseOverChanged;
        
        
        private void Awake()
        {
            // The listener reads clickHandler at click time, so Refresh can replace the callback
            // without adding another listener.
            clickArea.onClick.AddListener(() =>
            {
                clickHandler?.Invoke();
            });
        }

        public void Refresh(Sprite icon, string caption, Action clickCallback)
        {
            this.icon.sprite = icon;
            this.caption.text = caption;
            clickHandler = clickCallback;
        }

        public float GetPrefWidth(string caption)
        {
            return beforeCaptionAreaWidth + HelperV5.CalculateCaptionWidth(this.caption, caption);
        }

        /// <summary>
        /// Setting both min and preferred width keeps the layout group from shrinking the element
        /// below the given width.
        /// </summary>
        public void SetLayoutWidth(float width)
        {
            layoutElement.minWidth = width;
            layoutElement.preferredWidth = width;
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            mouseOver = true;
            OnMouseOverChanged?.Invoke(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            mouseOver = false;
            OnMouseOverChanged?.Invoke(false);
        }

        /// <summary>
        /// A disabled object gets no pointer-exit event, so a hover that is still active is ended
        /// here and listeners are told about it.
        /// </summary>
        private void OnDisable()
        {
            if (mouseOver)
            {
                mouseOver = false;
                OnMouseOverChanged?.Invoke(false);
            }
        }
    }
}
