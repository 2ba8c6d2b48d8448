/*
 * A single tag chip made of a caption, a remove button that raises OnRemoveClicked, and setters
 * that let layout code place and size it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui7.tagsEditor
{
    public class TagElement : MonoBehaviour
    {
        [SerializeField]
        private LayoutElement deleteLayoutElement;
        
        [SerializeField]
        private RectTransform container;

        [SerializeField]
        private RectTransform captionContainer;
        
        [SerializeField]
        private Text caption;

        [SerializeField]
        private Button removeBtn;

        public event Action OnRemoveClicked;

        public string Text => caption.text;
        public Text TextComponent => caption;

        public bool FillAllEmptySpace => false;

        public bool CanEdit
        {
            // Editability shows only as the remove button's visibility. The setter has no backing
            // field, so there is no getter.
            set => removeBtn.gameObject.SetActive(value);
        }

        private void Awake()
        {
            removeBtn.onClick.AddListener(() => OnRemoveClicked?.Invoke());
        }

        public void Refresh(string caption)
        {
            this.caption.text = caption;
        }

        public void SetLeftOffset(float x)
        {
            // Only the x of the lower-left offset changes, which insets the caption from the left
            // edge.
            captionContainer.offsetMin = captionContainer.offsetMin.SetX(x);
        }

        public void SetRightCaptionOffset(float value)
        {
            // The value is negated because offsetMax is measured from the right edge, so 8 insets
            // the caption 8 units from the right.
            captionContainer.offsetMax = captionContainer.offsetMax.SetX(-value);
        }
        
        public void SetWidth(float width)
        {
            container.sizeDelta = new Vector2(width, container.sizeDelta.y);
        }

        public void SetPosition(float x, float y)
        {
            // y grows downward, so SetPosition(10, 24) places the chip at anchored (10, -24).
            container.anchoredPosition = new Vector2(x, -y);
        }
    }
}
