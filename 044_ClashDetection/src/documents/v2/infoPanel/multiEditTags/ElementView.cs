/*
 * A list row with a caption, an optional "new" badge, a hover highlight and a selection state,
 * which re-raises its click and hover events as its own. Refresh sets the text, the badge and both
 * states at once, and the row height comes from a shared constant unless SetHeight overrides it.
 */
using System;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.infoPanel.multiEditTags
{
    public class ElementView: BaseView5, IHasHeight, IHoverable, IClickable
    {
        [SerializeField] private Text caption;
        [SerializeField] private GameObject hoverViewBackground;
        [SerializeField] private GameObject isNewContainer;
        [SerializeField] private Text isNewCaption;
        [SerializeField] private Button clickArea;
        [SerializeField] private SelectableBehaviour selectableBehaviour;
        [SerializeField] private SimpleHover hoverableBehaviour;

        /// <summary>
        /// Every row reports the same height constant, whatever height SetHeight has set.
        /// </summary>
        public float height => HelperV5.UIElementHeight;
        
        public event Action OnBeginHover;
        public event Action OnEndHover;
        public event Action OnClick;

        private void Awake()
        {
            clickArea.onClick.AddListener(() => OnClick?.Invoke());
            hoverableBehaviour.HoverBegin += () => OnBeginHover?.Invoke();
            hoverableBehaviour.HoverEnd += () => OnEndHover?.Invoke();
        }

        public void Refresh(string caption, bool isHover, bool isSelected, string isNewCaption = null)
        {
            this.caption.text = caption;
            RefreshHoverToggleStates(isHover, isSelected);

            // A null or empty badge text hides the badge; any other text shows it.
            if (isNewCaption.IsNullOrEmpty())
            {
                isNewContainer.SetActive(false);
                return;
            }

            isNewContainer.SetActive(true);
            this.isNewCaption.text = isNewCaption;
        }

        public void RefreshHoverToggleStates(bool isHover, bool isSelected)
        {
            selectableBehaviour.SetSelected(isSelected, false);
            // Hover tracking is reset when the row is not hovered, so a stale hover does not
            // linger.
            if (isHover == false)
            {
                ResetHover();
            }

            // The hover background is drawn only on unselected rows, so it never overlays the
            // selection look.
            hoverViewBackground.SetActive(isHover && !isSelected);
        }

        public void ResetHover()
        {
            hoverableBehaviour.Reset(false);
        }

        public void SetHeight(float height)
        {
            // sizeDelta is a Vector2 value, so the copy is changed and then assigned back for the
            // new height to take effect.
            var size = thisContainer.sizeDelta;
            size.y = height;
            thisContainer.sizeDelta = size;
        }
    }
}
