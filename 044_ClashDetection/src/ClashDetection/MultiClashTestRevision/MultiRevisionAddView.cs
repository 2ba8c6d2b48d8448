/*
 * Renders the column half of one revision row: date and time, number, author, clash totals, clash
 * groups, issues and compatibility, plus an archived marker and a local-changes line. Style comes
 * from two flags, selected and passive, combined into one click-area state. A row is shown either
 * as local changes, which swaps the date column to its local-changes caption, shows the line and
 * blanks the number, or as a normal revision, where setting the date and number turns those back
 * off. Column layout places each known column at a running x offset taken from the header widths.
 */
using System;
using System.Collections.Generic;
using ClashDetection.ClashTestRevision;
using SelInspector;
using ui6;
using UnityEngine;

namespace ClashDetection.MultiClashTestRevision
{
    public class MultiRevisionAddView : MonoBehaviour
    {
        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private RevisionDateTimeColumnView dateTimeCaption;
        [SerializeField] private ColumnView numberCaption;
        [SerializeField] private ColumnView authorCaption;
        [SerializeField] private ColumnView totalClashesCaption;
        [SerializeField] private ColumnView clashGroupsCaption;
        [SerializeField] private ColumnView issuesCaption;
        [SerializeField] private ColumnView compatibilityCaption;

        [Space]
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private ButtonStateController buttonStateController;

        [Space]
        [SerializeField] private GameObject archivedCaptionObj;
        [SerializeField] private GameObject localChangesLineObj;

        /// <summary>
        /// Both flags are combined by RefreshStyle, so changing either one reapplies the whole
        /// state.
        /// </summary>
        private bool isSelected = false;
        private bool isPassive = false;

        public event Action OnClicked;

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

        /// <summary>
        /// Call this after any normal setup on the same view, since SetDayTimeCaption and
        /// SetNumberCaption undo these changes.
        /// </summary>
        public void SetAsLocalChanges()
        {
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(true);
            localChangesLineObj.SetActive(true);
            numberCaption.SetCaption(null);
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        /// <summary>
        /// Passive also shows the archived marker.
        /// </summary>
        public void SetIsPassive(bool value)
        {
            archivedCaptionObj.SetActive(value);
            isPassive = value;
            RefreshStyle();
        }

        /// <summary>
        /// Selection wins over passive: selected gives state 1 whatever the passive flag, passive
        /// alone gives 2, and neither gives 0.
        /// </summary>
        private void RefreshStyle()
        {
            clickArea.SetState(isSelected ? 1 : (isPassive ? 2 : 0));
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Turns the local-changes caption off, so a view that last showed local changes shows the
        /// date again.
        /// </summary>
        public void SetDayTimeCaption(string date, string time)
        {
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(false);
            dateTimeCaption.SetCaption(date, time);
        }

        /// <summary>
        /// Also hides the local-changes line, the counterpart of SetAsLocalChanges.
        /// </summary>
        public void SetNumberCaption(string value)
        {
            numberCaption.SetCaption(value);
            localChangesLineObj.SetActive(false);
        }

        public void SetAuthorCaption(string value)
        {
            authorCaption.SetCaption(value);
        }

        public void SetTotalClashesCaption(string value)
        {
            totalClashesCaption.SetCaption(value);
        }

        public void SetClashGroupsCaption(string value)
        {
            clashGroupsCaption.SetCaption(value);
        }

        public void SetIssuesCaption(string value)
        {
            issuesCaption.SetCaption(value);
        }

        public void SetCompatibilityCaption(string value)
        {
            compatibilityCaption.SetCaption(value);
        }

        /// <summary>
        /// Offsets accumulate only over headers that have a column here. Example: Name 180,
        /// DateTime 120, Number 50 gives DateTime x 0 width 120 and Number x 120 width 50.
        /// </summary>
        public void RefreshSizeAndPositions(List<HeaderPresenter> headers)
        {
            float position = 0;
            foreach (var item in headers)
            {
                if (SetColumnSizeAndPosition(item.Type, item.Width, position))
                {
                    position += item.Width;
                }
            }
        }

        private bool SetColumnSizeAndPosition(HeaderPresenter.eHeaderType type, float width, float x)
        {
            IHasWidthAndPosition element = null;

            switch (type)
            {
                case HeaderPresenter.eHeaderType.Number:
                    element = numberCaption;
                    break;
                case HeaderPresenter.eHeaderType.Author:
                    element = authorCaption;
                    break;
                case HeaderPresenter.eHeaderType.ClashGroups:
                    element = clashGroupsCaption;
                    break;
                case HeaderPresenter.eHeaderType.DateTime:
                    element = dateTimeCaption;
                    break;
                case HeaderPresenter.eHeaderType.Issues:
                    element = issuesCaption;
                    break;
                case HeaderPresenter.eHeaderType.TotalClashes:
                    element = totalClashesCaption;
                    break;
                case HeaderPresenter.eHeaderType.Compatibility:
                    element = compatibilityCaption;
                    break;
                // Name has no column in this view, so the element stays null and the header is
                // skipped.
                case HeaderPresenter.eHeaderType.Name:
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
