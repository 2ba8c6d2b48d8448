/*
 * Main cell of a loader row. Two buttons raise OnShowAll and OnShowFew. Refresh adjusts the "show
 * few" button, its label and the child-selected marker to the selected count, indents the row by
 * the node offset and passes the node to NodeAnimation. The width is measured lazily and cached
 * until the next Refresh or release.
 */
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace V50
{
    public class ObjectsTreeLoaderViewMain : BaseView5
    {
        [SerializeField] RectTransform widthLayoutRect;
        [SerializeField] Text loadFewLabel;
        [SerializeField] Button buttonShowFew;
        [SerializeField] GameObject divider;
        [SerializeField] Button buttonShowAll;
        [SerializeField] Toggle5 childSelectedToggle;
        [SerializeField] Toggle5 childSelectedToggle_top;
        [SerializeField] LayoutElement leftOffset;
        [SerializeField] NodeAnimation animationComponent;

        float? lastPreferredWidth;

        public event Action OnShowAll;
        public event Action OnShowFew;

        private void Awake()
        {
            // Listeners are added once per instance; they stay through pooled reuse, while the
            // node side adds and removes its own subscriptions.
            buttonShowAll.onClick.AddListener(() => OnShowAll?.Invoke());
            buttonShowFew.onClick.AddListener(() => OnShowFew?.Invoke());
        }

        public void Refresh(ObjectsTreeLoaderChildrenNode node, bool someElementsAreShown, int selectedInside)
        {
            // The cached width is cleared because the label text may change below.
            lastPreferredWidth = null;

            var isSelected = selectedInside > 0;
            childSelectedToggle.SetState(isSelected);

            // Once some elements are shown, the "show few" button and its divider are hidden,
            // leaving only "show all".
            buttonShowFew.gameObject.SetActive(!someElementsAreShown);
            divider.SetActive(!someElementsAreShown);

             // Label choice: 2 or more selected gives "Show few selected", exactly 1 fills the
             // placeholder with 1, and 0 or fewer gives "Show few".
             var text = selectedInside >= 2
                ? aux.UserText.GetLocalizedString("Show few selected")
                : selectedInside == 1
                    ? string.Format(aux.UserText.GetLocalizedString("Show {0} selected"), 1)
                    : aux.UserText.GetLocalizedString("Show few");

            loadFewLabel.text = text;
            leftOffset.minWidth = node.offset;
            // Lets NodeAnimation start or stop the row animation based on the node's animation
            // window.
            NodeAnimation.RefreshAnimation(node, animationComponent);
        }

        public override void BeforeRelease()
        {
            base.BeforeRelease();
            animationComponent.StopIt();
            lastPreferredWidth = null;
        }

        public float GetPreferredWidth()
        {
            if (lastPreferredWidth == null)
            {
                lastPreferredWidth = LayoutUtility.GetPreferredWidth(widthLayoutRect);
            }
            return lastPreferredWidth.Value;
        }

        public void SetHeight(int elemHeight)
        {
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
        }

        public bool HasSelectionBorders()
        {
            return childSelectedToggle.IsOn;
        }

        public void RefreshSelectionBorders(bool elementAboveHasBorderSelection)
        {
            // The top border shows only when this row is marked and the row above is not, so a run
            // of marked rows gets a single top edge.
            childSelectedToggle_top.SetState(HasSelectionBorders() && (elementAboveHasBorderSelection == false));
        }
    }
}
