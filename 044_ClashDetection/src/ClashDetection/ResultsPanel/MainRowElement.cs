/*
 * View for a top-level row of the results list. It shows a name, selection and expand state
 * through MultiStateButton6 controls, and relays toggle, expand, click and right-click input as
 * plain events wired once in Awake. Expand state is kept in two flags that combine into one of
 * three button states.
 */
using System;
using SelInspector;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class MainRowElement : MonoBehaviour
    {
        /// <summary>
        /// The values are passed as state indices to ExpandStyleController.
        /// </summary>
        private enum ExpandState
        {
            HIDDEN = 0,
            EXPANDED = 1,
            COLLAPSED = 2
        }

        public event Action OnToggleClicked;
        public event Action OnExpandClicked;
        public event Action OnClicked;
        public event Action OnRightClicked;

        [SerializeField]
        private RectTransform RectTransform;

        public ButtonStateController ButtonStateController;

        [SerializeField]
        private Text NameCaption;

        [SerializeField]
        private MultiStateButton6 SelectedStyleController;

        [SerializeField]
        private MultiStateButton6 ExpandStyleController;

        [SerializeField]
        private Button ToggleClickArea;

        [SerializeField]
        private GameObject FlexObject;

        [SerializeField]
        private GameObject smallLine;
        [SerializeField]
        private GameObject boldLine;

        [SerializeField]
        private RightClickArea rightClickArea;

        private bool canBeExpanded;
        private bool expanded;

        public RectTransform Rt => RectTransform;

        private void Awake()
        {
            ToggleClickArea.onClick.AddListener(() => OnToggleClicked?.Invoke());
            ExpandStyleController.OnClick.AddListener(() => OnExpandClicked?.Invoke());
            // Clicking the selection control only raises OnClicked; the selected look changes only
            // through SetIsSelected.
            SelectedStyleController.OnClick.AddListener(() => OnClicked?.Invoke());
            rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
        }

        public void SetIsBoldLineEnabled(bool value)
        {
            // Skips SetActive when the bold line already has the requested state.
            if (boldLine.activeSelf!=value)
                boldLine.SetActive(value);
        }

        public void SetIsHierarchyFlexEnalbed(bool value) => FlexObject.SetActive(value);

        /// <summary>
        /// y is negated so that a positive y, measured downward from the top, moves the row down.
        /// </summary>
        public void SetPosition(float x, float y) => RectTransform.anchoredPosition = new Vector2(x, -y);

        public bool IsMouseHover(Vector2 mousePos) => UnityHelpersShared.RectangleContainsUIPoint(RectTransform, mousePos);

        public void SetName(string value) => NameCaption.text = value;

        public void SetIsSelected(bool value) => SelectedStyleController.SetState(value ? 1 : 0);

        public void SetIsExpanded(bool value)
        {
            expanded = value;
            RefreshExpandStatus();
        }

        public void SetCanBeExpanded(bool value)
        {
            canBeExpanded = value;
            RefreshExpandStatus();
        }

        /// <summary>
        /// Without canBeExpanded the state is HIDDEN whatever expanded holds; otherwise it is
        /// EXPANDED (1) or COLLAPSED (2). Either setter recomputes it, so they can be called in any
        /// order.
        /// </summary>
        private void RefreshExpandStatus()
        {
            ExpandState status = ExpandState.HIDDEN;
            if (canBeExpanded)
                status = expanded ? ExpandState.EXPANDED : ExpandState.COLLAPSED;
            ExpandStyleController.SetState((int)status);
        }
    }
}
