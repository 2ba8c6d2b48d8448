/*
 * Recolours a fixed set of images and texts while the pointer is over the object. Entering applies
 * hoverColor and leaving applies defaultColor, and both go through one SetColor loop.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ViewerData.GUI_5.SceneScreen5.UI.Desktop.Split
{
    public class HoverableGraphicBehaviour : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Image[] images;
        [SerializeField] private ZText[] zTexts;

        [SerializeField] private Color defaultColor;
        [SerializeField] private Color hoverColor;

        public void OnPointerEnter(PointerEventData eventData)
        {
            SetColor(this.hoverColor);
        }

        /// <summary>
        /// Both serialized arrays must be assigned in the inspector; every element receives the
        /// same colour.
        /// </summary>
        private void SetColor(Color color)
        {
            for (int i = 0; i < this.images.Length; i++)
                this.images[i].color = color;

            for (int i = 0; i < this.zTexts.Length; i++)
                this.zTexts[i].color = color;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetColor(this.defaultColor);
        }
    }
}
