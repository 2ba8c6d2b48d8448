/*
 * Shows and edits the tags that simple issue automation adds for a clash test, keeping the test's
 * own tags apart from inherited ones. The edit list is the project's tag set from the Markers2
 * singleton plus any current tag the project lacks, and only the test's own tags are preselected.
 * On apply, any new tags are first created in the project and then written to the clash test.
 */
using amazon.lib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public class TagsFieldController : ExpandableFieldController
    {
        public TagsFieldController(info.ListEditableInfoView view,
                                   IssueAutomationEditContext editContext) : base(view, editContext)
        {
        }

        protected override info.IssueInfoData.ListInfo GetViewData()
        {
            List<string> mainTags = null;
            List<string> inheritedTags = null;
            if (clashTest != null)
            {
                // Both lists stay null when there is no clash test, so the view gets null lists.
                IssueAutomationHelper.GetSimpleAutomationTagsUniqueSeparate(clashTest, out mainTags, out inheritedTags);
            }
            info.IssueInfoData.BaseView baseData = GetBaseData();

            return new info.IssueInfoData.ListInfo()
            {
                mainList = mainTags,
                inheritedList = inheritedTags,
                baseData = baseData,
                isExpanded = isExpanded,
                OnExpandClick = HandleExpandClick
            };
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            Markers2 markersCache = aux.Singleton<Markers2>.Instance;
            List<string> editableCollection = new List<string>(markersCache.GetTags());

            // A HashSet drops duplicate own tags before they become the preselection.
            HashSet<string> tagsToSelectUnique = new HashSet<string>();
            IssueAutomationHelper.GetSimpleAutomationTagsUniqueSeparate(clashTest, out List<string> mainTags,
                                                                        out List<string> inheritedTags);
            if (mainTags != null)
            {
                foreach (string mainTag in mainTags)
                {
                    if (!markersCache.TagExists(mainTag))
                    {
                        editableCollection.Add(mainTag);
                    }
                    tagsToSelectUnique.Add(mainTag);
                }
            }

            // Inherited tags are added to the choices when the project lacks them, but they are
            // never preselected. Example: project tags A and B, own tags B and C, and inherited
            // tag D give choices A, B, C, D with B and C selected.
            if (inheritedTags != null)
            {
                foreach (string inheritedTag in inheritedTags)
                {
                    if (!markersCache.TagExists(inheritedTag))
                    {
                        editableCollection.Add(inheritedTag);
                    }
                }
            }

            List<string> tagsToSelect = tagsToSelectUnique.ToList();

            editContext.OpenTagsEdit(editableCollection, tagsToSelect, sourceTransform, EditController_OnComplete,
                                     CheckCanSelectNone(mainTags));

            return true;
        }

        private void EditController_OnComplete(bool isApplyChanges, List<string> selectedTags)
        {
            if (isApplyChanges)
            {
                ApplyEditResult(selectedTags);
            }

            HandleEditViewClosed();
        }

        private void ApplyEditResult(List<string> tagsToSelect)
        {
            // Tags must exist in project to be able add them
            Markers2 markersCache = aux.Singleton<Markers2>.Instance;
            markersCache.CreateTagsInProjectIfAnyNew(tagsToSelect);

            // Runs after the project tags exist; a failed write is logged, and the caller still
            // closes the edit state.
            ResultInfo editResult = IssueAutomationHelper.SetSimpleAutomationTags(clashTest, tagsToSelect);
            if (!editResult.IsOk)
            {
                Debug.LogErrorFormat("Failed to set issue automation tags for clash test {0} - result {1}",
                                     clashTest.Name, editResult);
            }
        }

        private bool CheckCanSelectNone(List<string> mainTags)
        {
            // None is offered only when the test has at least one own tag; inherited tags alone do
            // not count.
            return mainTags != null && mainTags.Count > 0;
        }
    }
}
