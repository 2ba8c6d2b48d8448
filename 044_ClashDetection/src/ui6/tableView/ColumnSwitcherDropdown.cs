/*
 * Dropdown listing table columns as toggle rows, so the user can show or hide columns. RefreshList
 * spawns one row view per column and wraps each pair in a Presenter. Clicking a row flips the
 * column's IsActive, updates the row's selected look and raises OnAnyColumnStateChanged. Body
 * height is recomputed on the next expand after the list changes, and body width on every expand,
 * both written to bodyRT.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui7;

namespace ui6.tableView
{
    public class ColumnSwitcherDropdown : DropdownWithCanvas
    {
        [Header("ColumnSwitcher")]
        [SerializeField] ColumnSwitcherElementView buttonPrefab;
        /// <summary>
        /// Upper limit for the body height; longer lists are capped to this value.
        /// </summary>
        [SerializeField]private float maxHeight = 220;
        
        [SerializeField] RectTransform bodyRT;
        [SerializeField] RectTransform content;
        [SerializeField] VerticalLayoutGroup scrollRectContentLayoutGroup;

        public RectTransform container;

        public bool IsActive => Expanded;

        List<Presenter> presenters = new List<Presenter>();
        bool isHeightDirty;
        RectTransform openDropdownButtonRt;

        private static float elementHeight => HelperV5.UIElementHeight;

        public event Action OnAnyColumnStateChanged;
        public override bool Expanded 
        { 
            // Opening is when sizes are applied: height only if RefreshList marked it dirty, width
            // every time, from the widths cached when the rows were built.
            get => base.Expanded; 
            set
            {
                base.Expanded = value;

                if(value)
                {
                    if(isHeightDirty)
                    {
                        isHeightDirty = false;
                        RefreshHeight();
                    }

                    RefreshWidth();
                }
            }
        }

        /// <summary>
        /// Registers the opening button as an extra click rect and replaces any earlier one.
        /// Passing null only removes the old rect, and passing the same rect again does nothing.
        /// </summary>
        public void SetDropdownButtonRT(RectTransform rt)
        {
            if(openDropdownButtonRt != rt)
            {
                if (openDropdownButtonRt != null)
                {
                    RemoveClickRect(openDropdownButtonRt);
                }

                openDropdownButtonRt = rt;

                if(openDropdownButtonRt != null)
                {
                    AddClickRect(openDropdownButtonRt);
                }
            }
        }

        #region REFRESH METHODS

        public void RefreshList(List<ColumnPresenterBase> columns)
        {
            // Old rows are recycled first, so the list always matches the given columns in their
            // order. The new height is applied only at the next expand.
            Clear();
            
            foreach (var column in columns)
            {
                var button = buttonPrefab.Spawn(content);
                var element = new Presenter(column, button);
                element.OnClicked += () => ClickHandler(element);
                presenters.Add(element);
            }

            isHeightDirty = true;
        }

        #endregion

        #region HANDLERS

        /// <summary>
        /// Toggles the column first, then copies its new state to the row, so the row follows the
        /// column rather than the other way round.
        /// </summary>
        void ClickHandler(Presenter presenter)
        {
            presenter.Column.SetIsActive(!presenter.Column.IsActive);
            presenter.Button.SetIsSelected(presenter.Column.IsActive);

            OnAnyColumnStateChanged?.Invoke();
        }

        #endregion


        #region REFRESH VIEW METHODS

        void RefreshHeight()
        {
            // Example: with an element height of 30 and vertical padding of 10, 5 rows give 160,
            // while 10 rows give 310, which is capped to a maxHeight of 220.
            var height = Mathf.Min(presenters.Count * elementHeight + scrollRectContentLayoutGroup.padding.vertical, maxHeight);
            bodyRT.sizeDelta = new Vector2(bodyRT.sizeDelta.x, height);
        }

        void RefreshWidth()
        {
            // The body takes the widest cached row width; with no rows, it becomes 0.
            float maxWidth = 0;
            foreach (Presenter column in presenters)
            {
                maxWidth = Mathf.Max(column.GetWidth(), maxWidth);
            }
            bodyRT.sizeDelta = new Vector2(maxWidth, bodyRT.sizeDelta.y);
        }
        #endregion
        void Clear()
        {
            // Each Release unsubscribes and recycles its view before the list is emptied.
            foreach (var element in presenters)
            {
                element.Release();
            }
            presenters.Clear();
        }

        /// <summary>
        /// Pairs one column with its row view and re-raises the view's clicks as OnClicked.
        /// </summary>
        class Presenter
        {
            public ColumnPresenterBase Column;
            public ColumnSwitcherElementView Button;
            public event Action OnClicked;
            float width;

            public string Caption => Column.LocalizedColumnName;

            public Presenter(ColumnPresenterBase column, ColumnSwitcherElementView button)
            {
                Column = column;
                Button = button;

                // The caption is set before the width is measured, because GetWidth reads the
                // caption text.
                button.SetIsSelected(column.IsActive).SetCaption(Caption).SetHeight(elementHeight);

                button.OnClick += ClickHandler;
                // The width is measured once here, and RefreshWidth uses this cached value.
                width = button.GetWidth();
            }

            public void Release()
            {
                Button.OnClick -= ClickHandler;
                Button.Recycle(true);
                Button = null;
            }

            public float GetWidth()
            {
                return width;
            }

            void ClickHandler()
            {
                OnClicked?.Invoke();
            }
        }
    }

}
