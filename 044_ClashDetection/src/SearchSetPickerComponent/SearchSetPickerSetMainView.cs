/*
 * The row view for one presenter in the main column. It forwards single clicks, double clicks and
 * clicks on the expand control as events. It offers setters that the presenter drives for caption,
 * icon, indentation, selection state, expansion state and position.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
    public class SearchSetPickerSetMainView : MonoBehaviour
    {
        [SerializeField] RectTransform rectTransform;
        [SerializeField] ui6.MultiStateButton6 multiStateButton;
        [SerializeField] ui6.ToggleButton6 expandClickArea;
        [SerializeField] Text    caption;
        [SerializeField] LayoutElement hierarchyFlexElement;
        [SerializeField] LayoutElement iconFlexElement;
        [SerializeField] Image   iconImage;
        [SerializeField] Sprite  folderSprite;
        [SerializeField] Sprite  setSprite;
        [SerializeField] DoubleClickButton doubleClickArea;
        

        bool isSelected = false;
        bool isSelectable = false;

        public event Action OnClick;
        public event Action OnExpandClick;
        public event Action OnDoubleClick;

        void Awake()
        {
            multiStateButton.OnClick.AddListener(() => OnClick?.Invoke());
            doubleClickArea.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
            expandClickArea.OnClick.AddListener(() => OnExpandClick?.Invoke());
        }

        public void SetIsInteractable(bool value)
        {
            multiStateButton.SetInteractable(value);
        }

        /// <summary>
        /// Returns the caption's own text settings for the given extents, so names can be measured
        /// with the font and size the row actually uses. The controller passes zero width and the
        /// standard element height.
        /// </summary>
        public TextGenerationSettings GetTextGeneratorSettings(Vector2 vec)
        {
            return caption.GetGenerationSettings(vec);
        }

        public void SetPosition(Vector2 pos)
        {
            // The position is set on the anchored position, so it is measured from the row's
            // anchor inside the scroll content.
            rectTransform.anchoredPosition = pos;
        }

        public void SetHierarchyLevel(int level)
        {
            // Indents by 8 pixels per hierarchy level. Example: a row at level 3 gets a minimum
            // width of 24.
            hierarchyFlexElement.minWidth = 8 * level;
        }

        public void SetCaption(string value)
        {
            caption.text = value;
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;

            // The button uses state 1 for selected and 0 for not selected.
            multiStateButton.SetState(value ? 1 : 0);
        }

        public void SetIsFolder(bool value)
        {
            iconImage.sprite = value ? folderSprite : setSprite;
        }

        public void SetIsExpanded(bool value)
        {
            expandClickArea.SetState(value);
        }

        public void SetIsExpandable(bool value)
        {
            // Deactivates the whole expand control, so a row that cannot expand shows no arrow and
            // takes no expand clicks.
            expandClickArea.gameObject.SetActive(value);
        }

        public void SetIconLayoutWidth(int iconWidth)
        {
            // Sets the icon column's minimum width, which reserves space for the icon in the row
            // layout.
            iconFlexElement.minWidth = iconWidth;
        }
    }
}
