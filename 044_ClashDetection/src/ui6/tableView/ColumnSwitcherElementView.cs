/*
 * One row of the column switcher: a caption, a selected state and a click area. Its setters return
 * the view, so calls can be chained. GetWidth estimates the row's needed width as the caption text
 * width plus fixed left and right offsets.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui7;

namespace ui6.tableView
{
    public class ColumnSwitcherElementView : BaseView5
    {
        [SerializeField] Text caption;
        [SerializeField] SelectableBehaviour selectableBehaviour;
        [SerializeField] LayoutElement layoutElement;
        [SerializeField] Button clickArea;
        [Header("Layout")]
        [SerializeField] float leftOffset;
        [SerializeField] float rightOffset;

        public event Action OnClick;

        private void Awake()
        {
            clickArea.onClick.AddListener(() => OnClick?.Invoke());
        }

        public ColumnSwitcherElementView SetCaption(string value)
        {
            caption.text = value;
            return this;
        }

        public ColumnSwitcherElementView SetIsSelected(bool value)
        {
            selectableBehaviour.SetSelected(value, false);
            return this;
        }

        public ColumnSwitcherElementView SetHeight(float value)
        {
            // The height goes into the rect and into the LayoutElement's minimum and preferred
            // heights, so a parent layout group keeps the row at that height.
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, value);
            layoutElement.minHeight = value;
            layoutElement.preferredHeight = value;
            return this;
        }

        public float GetWidth()
        {
            // Example: offsets of 8 and 12 with a 100-wide caption give 120.
            return leftOffset + rightOffset + HelperV5.CalculateCaptionWidth(caption, caption.text);
        }
    }
}
