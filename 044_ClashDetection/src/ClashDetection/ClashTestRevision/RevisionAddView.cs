/*
 * Shows the right-hand part of a revision row: date/time, author, clash counts, issues and
 * compatibility cells over a clickable background. A presenter fills the cells through the caption
 * setters. It then lays them out by passing the header list to RefreshSizeAndPositions, which
 * places the cells left to right in header order. The selection and archived flags combine into
 * one state on the multi-state button, and clicks are raised again as OnClicked.
 */
using ui6;
using UnityEngine;
using SelInspector;

namespace ClashDetection.ClashTestRevision
{
    public class RevisionAddView : MonoBehaviour
    {
        public event System.Action OnClicked;
        [SerializeField] MultiStateButton6 clickArea;
        [SerializeField] RevisionDateTimeColumnView dateTimeCaption;
        [SerializeField] ColumnView authorCaption;
        [SerializeField] ColumnView totalClashesCaption;
        [SerializeField] ColumnView clashGroupsCaption;
        [SerializeField] ColumnView issuesCaption;
        [SerializeField] ColumnView compatibilityCaption;
        [SerializeField] RectTransform rectTransform;
        [SerializeField] ButtonStateController buttonStateController;
        [SerializeField] GameObject archivedCaptionObj;
        /// <summary>
        /// RefreshStyle combines isSelected and isPassive, and selection takes priority over
        /// passive.
        /// </summary>
        bool isSelected;
        bool isPassive;


        private void Awake()
        {
            clickArea.OnClick.AddListener(() => { OnClicked?.Invoke(); });
        }

        public ButtonStateController GetButtonStateController()
        {
            return buttonStateController;
        }

        /// <summary>
        /// Replaces the date and time texts with the local changes caption. SetDayTimeCaption
        /// switches them back.
        /// </summary>
        public void SetAsLocalChanges()
        {
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(true);
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        public void SetIsPassive(bool value)
        {
            // The archived caption follows the passive flag alone, whether or not the row is
            // selected.
            archivedCaptionObj.SetActive(value);
            isPassive = value;
            RefreshStyle();
        }

        private void RefreshStyle()
        {
            // State 1 means selected, 2 means passive but not selected, and 0 means neither. For
            // example, a row that is both selected and passive gets 1.
            clickArea.SetState(isSelected ? 1 : (isPassive ? 2 : 0));
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new UnityEngine.Vector2(x, y);
        }

        public void SetDayTimeCaption(string date, string time)
        {
            dateTimeCaption.SetIsLocalChangesCaptionEnabled(false);
            dateTimeCaption.SetCaption(date, time);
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
        /// x grows only for headers that map to a cell here. For example, headers Number(50),
        /// DateTime(240) and Author(140) put DateTime at x=0 and Author at x=240, because the
        /// Number column is shown by the main view and skipped.
        /// </summary>
        public void RefreshSizeAndPositions(System.Collections.Generic.List<HeaderPresenter> headers)
        {
            var x = 0.0f;
            foreach (var header in headers)
            {
                if (SetColumnSizeAndPosition(header.Type, header.Width, x))
                    x += header.Width;
            }
        }

        /// <summary>
        /// Returns true only when a cell was placed, which tells the caller to advance x. Number,
        /// and any type with no matching cell, returns false.
        /// </summary>
        bool SetColumnSizeAndPosition(HeaderPresenter.eHeaderType type, float width, float x)
        {
            IHasWidthAndPosition view = null;
            switch (type)
            {
                case HeaderPresenter.eHeaderType.Number:
                    return false;
                case HeaderPresenter.eHeaderType.Author:
                    view = authorCaption;
                    break;
                case HeaderPresenter.eHeaderType.ClashGroups:
                    view = clashGroupsCaption;
                    break;
                case HeaderPresenter.eHeaderType.DateTime:
                    view = dateTimeCaption;
                    break;
                case HeaderPresenter.eHeaderType.Issues:
                    view = issuesCaption;
                    break;
                case HeaderPresenter.eHeaderType.TotalClashes:
                    view = totalClashesCaption;
                    break;
                case HeaderPresenter.eHeaderType.Compatibility:
                    view = compatibilityCaption;
                    break;
            }

            if (view != null)
            {
                view.SetPosition(x);
                view.SetWidth(width);
                return true;
            }

            return false;
        }
    }
}
