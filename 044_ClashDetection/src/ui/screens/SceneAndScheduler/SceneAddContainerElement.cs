/*
 * Row view for one scene. It forwards clicks and right-clicks as events and shows one
 * SceneAddElement cell per ColumnData, laid out left to right under the click area. Every
 * SetElements call recycles the old cells and spawns new ones, while width changes only resize and
 * reposition the existing cells. Selection and hover are pushed to every cell, and selection also
 * switches the click area's state.
 */
using System;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace ui.screens.SceneAndScheduler
{

    public class SceneAddContainerElement : ui6.BaseView5
    {
        [SerializeField] SceneAddElement addElementPrefab;
        [SerializeField] ui6.MultiStateButton6 clickArea;
        [SerializeField] RightClickArea rightClickArea;
        [SerializeField] ButtonStateController buttonStateController;

        public event Action OnClick;
        public event Action OnRightClick;

        private SceneAddElement[] drawedElements = new SceneAddElement[0];

        void Awake()
        {
            clickArea.OnClick.AddListener(() => OnClick?.Invoke());
            rightClickArea.onRightClick += () => OnRightClick?.Invoke();
            var rt = transform as RectTransform;
            // Row height is fixed to the shared element height; the current width is kept.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, HelperV5.UIElementHeight);
        }

        public void ResetBeforeRelease()
        {
            buttonStateController.ResetBeforeRelease();
        }

        public void SetIsHover(bool hover)
        {
            foreach (var e in drawedElements)
            {
                e.SetIsHover(hover);
            }
        }

        public void SetIsSelected(bool value)
        {
            // State 1 marks the row as selected, 0 as unselected.
            clickArea.SetState(value ? 1 : 0);

            foreach (var e in drawedElements)
            {
                e.SetIsSelected(value);
            }
        }

        public void SetElements(ColumnData[] data)
        {
            ClearElements();

            // Cells are created in data order, so widths passed later to SetElementsWidth follow
            // the same order.
            drawedElements = new SceneAddElement[data.Length];
            for (int i = 0; i < drawedElements.Length; i++)
            {
                drawedElements[i] = addElementPrefab.Spawn(clickArea.transform);
                drawedElements[i].SetText(data[i].Value);
                drawedElements[i].SetWidth(data[i].Width);
                drawedElements[i].SetTextAlign(data[i].AlignTextOnLeftSide);
            }
            RefreshPositions();
        }

        /// <summary>
        /// arr is indexed per drawn cell and must be at least as long as the number of cells.
        /// </summary>
        public void SetElementsWidth(float[] arr)
        {
            for (int i = 0; i < drawedElements.Length; i++)
            {
                drawedElements[i].SetWidth(arr[i]);
            }
            RefreshPositions();
        }

        private void RefreshPositions()
        {
            // Each cell starts where the previous one ends, using its current width.
            float posX = 0;
            foreach (var e in drawedElements)
            {
                e.SetPosition(posX);
                posX += e.width;
            }
        }

        private void ClearElements()
        {
            for (int i = 0; i < drawedElements.Length; i++)
            {
                drawedElements[i].Recycle();
            }
            drawedElements = new SceneAddElement[0];
        }

        public ButtonStateController GetButtonController()
        {
            return buttonStateController;
        }
    }

}
