/*
 * A single row of the scene tree that shows an icon, a name caption, an indentation spacer, expand
 * arrows and a checkbox. It re-raises clicks from its click area, checkbox, expand button and
 * right-click area as its own events. A presenter pushes state into the widgets through the
 * setters.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.SceneAndScheduler
{
    public class SceneMainElement : BaseView5
    {
        public event Action OnExpandBtnClick;
        public event Action OnClick;
        public event Action OnRightClick;
        public event Action OnCheckboxClick;
        [SerializeField] Button expandBtn;
        [SerializeField] GameObject arrowDown;
        [SerializeField] GameObject arrowRight;
        [SerializeField] Image fileIcon;
        [SerializeField] Text nameCaption;
        [SerializeField] MultiStateButton6 checkBox;
        [SerializeField] LayoutElement hierarchyLevelElt;
        [SerializeField] MultiStateButton6 clickArea;
        [SerializeField] RightClickArea rightClickArea;
        [SerializeField] SelInspector.ButtonStateController buttonStateColntroller;
        /// <summary>
        /// Listeners are wired once in Awake. The lambdas read the events at click time, so
        /// subscribers added later still receive clicks. The row height is forced to the shared UI
        /// element height while the width is kept.
        /// </summary>
        private void Awake()
        {
            clickArea.OnClick.AddListener(() => OnClick?.Invoke());
            checkBox.OnClick.AddListener(() => OnCheckboxClick?.Invoke());
            expandBtn.onClick.AddListener(() => OnExpandBtnClick?.Invoke());
            rightClickArea.onRightClick += () => OnRightClick?.Invoke();
            var rect = (RectTransform)transform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, HelperV5.UIElementHeight);
        }
        public void SetIcon(Sprite sprite)
        {
            fileIcon.sprite = sprite;
        }
        public void SetText(string str)
        {
            nameCaption.text = str;
        }
        public void SetHierarchyLevel(int lvl)
        {
            // Indentation is 10 pixels per level plus 10, so level 0 gives 10 and level 3 gives
            // 40.
            hierarchyLevelElt.minWidth = lvl * 10 + 10;
        }
        public void SetIsExpanded(bool value)
        {
            // Exactly one arrow is visible: the right arrow when collapsed and the down arrow when
            // expanded.
            arrowRight.SetActive(!value);
            arrowDown.SetActive(value);
        }
        public void SetIsSelected(bool value)
        {
            // State index 1 shows the selected look and 0 the normal look.
            clickArea.SetState(value ? 1 : 0);
        }
        public void SetCheckboxState(CheckboxState state)
        {
            // The enum value is used directly as the button's state index, so the values of
            // CheckboxState must match the order of the checkbox's states.
            checkBox.SetState((int)state);
        }
        public SelInspector.ButtonStateController GetButtonController()
        {
            return buttonStateColntroller;
        }

        public void SetHasChilds(bool value)
        {
            // Rows without children hide the expand button entirely rather than disabling it.
            expandBtn.gameObject.SetActive(value);
        }
    }
}
