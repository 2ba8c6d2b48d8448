/*
 * Draws the stamp markups of a set of issues over a vector view. It remembers which issue marker
 * each drawn markup belongs to, so that hovering, selecting and removing can work per issue. Show
 * builds the markups inside a local action that it passes to the base Refresh. LateUpdate draws
 * the selection each frame while the drawer is visible. At most one markup is selected at a time,
 * held in selectedMarkup. Clear empties both the base markups and the markup-to-issue map.
 */
using iGUI;
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
    public class StampsMarkupShapeDrawer5 : MarkupsShapeDrawer5WithUI<ISelectableMarkup>
    {
        /// <summary>
        /// Maps each drawn markup to its owning issue marker; several markups can share one marker.
        /// </summary>
        Dictionary<ISelectableMarkup, MarkerComponent> shape2issue = new Dictionary<ISelectableMarkup, MarkerComponent>();
        ISelectableMarkup selectedMarkup;

        public void Show(List<IssueAndMarkups> issueAndMarkups, IVectorTexureView vectorView, Rect rect,
            float widthPoints, Rect? customVectorDocumentViewportUIRect)
        {
            // Stored before Refresh so the width is in place when the action runs.
            this.widthPoints = widthPoints;

            // The markups are built in a local function handed to Refresh rather than inline here.
            void action()
            {
                //can be new
                if (issueAndMarkups == null)
                    issueAndMarkups = new List<IssueAndMarkups>();

                foreach (var issueMarkup in issueAndMarkups)
                    foreach (var rawDataMarkup in issueMarkup.rawMarkups)
                    {
                        var editableMarkup = rawDataMarkup.GetEditableMarkup(GetAuxData());
                        // Raw markups that produce no editable markup are skipped.
                        if (editableMarkup != null)
                        {
                            // Each markup is scaled to the target rect's size before it is
                            // registered.
                            editableMarkup.ChangeImageSize(rect.size);
                            // The indexer overwrites, so a markup met twice keeps the last issue
                            // it was found under.
                            shape2issue[editableMarkup] = issueMarkup.marker;
                            AddMarkup(editableMarkup);
                        }
                    }
            }
            Refresh(action, vectorView, rect, customVectorDocumentViewportUIRect);
        }

        private void LateUpdate()
        {
            if (Visible)
                DrawSelection(markups);
        }

        /// <summary>
        /// Returns true if at least one markup of the issue was removed; a null issue returns
        /// false. Keys are collected first because removing from a Dictionary while enumerating it
        /// throws.
        /// </summary>
        public bool RemoveIssueMarkup(MarkerComponent issue)
        {
            bool doUpdate = false;
            if(issue != null)
            {
                //cant add issue = null to dict, need special case
                List<ISelectableMarkup> removeList = new List<ISelectableMarkup>();
                foreach (var shape in shape2issue.Keys)
                {
                    if (shape2issue[shape] == issue)
                    {
                        removeList.Add(shape);
                    }
                }

                foreach (var shape in removeList)
                {
                    Debug.LogError("remove filtered markup");
                    doUpdate = true;
                    // The selection is cleared before removal so that it never refers to a removed
                    // shape.
                    if (selectedMarkup == shape)
                    {
                        ChangeSelectedMarkup(null);
                    }
                    shape2issue.Remove(shape);
                    RemoveMarkup(shape);
                }
            }
            return doUpdate;
        }

        /// <summary>
        /// Matches by the marker data's GUID, not by reference, and selects the first match. A null
        /// issue or no match clears the selection and returns false.
        /// </summary>
        public bool SelectMarkup(MarkerComponent issue)
        {
            if (issue != null)
            {
                foreach (var shape in shape2issue.Keys)
                {
                    if (shape2issue[shape].data.GUID == issue.data.GUID)
                    {
                        ChangeSelectedMarkup(shape);
                        return true;
                    }
                }
            }
            ChangeSelectedMarkup(null);
            return false;
        }

        /// <summary>
        /// Hides the previous selection outline. Passing select as false records the markup as
        /// selected without showing its outline.
        /// </summary>
        void ChangeSelectedMarkup(ISelectableMarkup markup, bool select = true)
        {
            if (selectedMarkup == markup)
                return;

            if (selectedMarkup != null)
                selectedMarkup.ShowSelection = false;

            selectedMarkup = markup;

            if(selectedMarkup != null)
                selectedMarkup.ShowSelection = select;
        }

        public MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
        {
            // Returns the issue only when the hit shape is selectable and present in the map;
            // otherwise null.
            if(IsMouseOverMarkup(mouse) is ISelectableMarkup shape && shape2issue.TryGetValue(shape, out var issue))
            {
                return issue;
            }

            return null;
        }

        public override void Clear()
        {
            base.Clear();
            shape2issue.Clear();
        }
    }
}
