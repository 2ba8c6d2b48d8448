/*
 * Renders the column half of one archived-test row: column views for revision number, deletion and
 * creation time and author, clash totals, clash groups and issues, plus a click area. A presenter
 * fills the captions through the setters, then lays the columns out from the shared header list.
 * Each known header type places its column at a running x offset and widens it to the header
 * width. Clicks on the area are re-raised as OnClicked, and the button state controller is handed
 * out so the presenter can link it with the row's name half.
 */
using System;
using System.Collections.Generic;
using ClashDetection.ClashTestRevision;
using SelInspector;
using ui6;
using UnityEngine;

namespace ClashDetection.ArchivedTestsScreen
{
    public class ArchivedTestAddView : MonoBehaviour
    {
        [SerializeField] private ColumnView numberColumn;
        [SerializeField] private DateTimeColumnView deletedAtColumn;
        [SerializeField] private ColumnView deletedByColumn;
        [SerializeField] private DateTimeColumnView createdAtColumn;
        [SerializeField] private ColumnView createdByColumn;
        [SerializeField] private ColumnView totalClashesColumn;
        [SerializeField] private ColumnView clashGroupsTotalClashingColumn;
        [SerializeField] private ColumnView issuesColumn;
        [SerializeField] private MultiStateButton6 clickArea;

        [SerializeField] private ButtonStateController buttonStateController;
        [SerializeField] private RectTransform rectTransform;

        public event Action OnClicked;

        /// <summary>
        /// Bridges the click area's listener to the plain OnClicked event once, at Awake, so
        /// subscribers need no reference to the button.
        /// </summary>
        private void Awake()
        {
            clickArea.OnClick.AddListener(() =>
            {
                OnClicked?.Invoke();
            });
        }

        public ButtonStateController GetButtonStateController()
        {
            return buttonStateController;
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }

        public void SetIsSelected(bool value)
        {
            clickArea.SetState(value ? 1 : 0);
        }

        public void SetNumberCaption(string value)
        {
            numberColumn.SetCaption(value);
        }

        public void SetDeletedAtCaption(string date, string time)
        {
            deletedAtColumn.SetCaption(date, time);
        }

        public void SetDeletedByCaption(string value)
        {
            deletedByColumn.SetCaption(value);
        }

        public void SetCreatedAtCaption(string date, string time)
        {
            createdAtColumn.SetCaption(date, time);
        }

        public void SetCreatedByCaption(string value)
        {
            createdByColumn.SetCaption(value);
        }

        public void SetToltalClashesCaption(string value)
        {
            totalClashesColumn.SetCaption(value);
        }

        public void SetClashGroupsCaption(string value)
        {
            clashGroupsTotalClashingColumn.SetCaption(value);
        }

        public void SetIssuesCaption(string value)
        {
            issuesColumn.SetCaption(value);
        }

        /// <summary>
        /// Columns are laid out left to right in header order, and only headers that map to a
        /// column of this view advance the offset. Example: headers Name 200, Number 60, DeletedAt
        /// 120 give Name no column and no advance, Number x 0 width 60, and DeletedAt x 60 width
        /// 120.
        /// </summary>
        public void RefreshSizeAndPositions(List<HeaderPresenter> headers)
        {
            float position = 0;

            foreach (var header in headers)
            {
                if (SetColumnSizeAndPosition(header.Type, header.Width, position))
                {
                    position += header.Width;
                }
            }
        }

        /// <summary>
        /// Returns false for any header type this switch does not list, so the caller skips it
        /// without moving the offset.
        /// </summary>
        private bool SetColumnSizeAndPosition(HeaderPresenter.eHeaderType type, float width, float x)
        {
            IHasWidthAndPosition element = null;

            switch (type)
            {
                case HeaderPresenter.eHeaderType.Number:
                    element = numberColumn;
                    break;
                case HeaderPresenter.eHeaderType.DeletedAt:
                    element = deletedAtColumn;
                    break;
                case HeaderPresenter.eHeaderType.DeletedBy:
                    element = deletedByColumn;
                    break;
                case HeaderPresenter.eHeaderType.CreatedAt:
                    element = createdAtColumn;
                    break;
                case HeaderPresenter.eHeaderType.CreatedBy:
                    element = createdByColumn;
                    break;
                case HeaderPresenter.eHeaderType.TotalClashes:
                    element = totalClashesColumn;
                    break;
                case HeaderPresenter.eHeaderType.ClashGroups:
                    element = clashGroupsTotalClashingColumn;
                    break;
                case HeaderPresenter.eHeaderType.Issues:
                    element = issuesColumn;
                    break;
            }

            if (element != null)
            {
                element.SetPosition(x);
                element.SetWidth(width);
                return true;
            }

            return false;
        }
    }
}
