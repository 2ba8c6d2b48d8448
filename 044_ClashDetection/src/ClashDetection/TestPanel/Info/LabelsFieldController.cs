/*
 * Shows and edits the labels of a single clash test. GetViewData turns the test's tags into a
 * caption and a count, with "-" when there are none. TryOpenEditView fills the shared tag picker
 * with all known labels and the test's current ones, places it by the edit button and sets the
 * visibility flag. Return writes the chosen labels through ClashTestsManager. Both Return and
 * Cancel clear the flag. SetView and ReleaseView bind and drop the picker, and toggle input goes
 * to the picker only while it is bound.
 */
using System;
using System.Collections.Generic;
using static Evvirel.Clashes.ClashesAPI;
using aux;
using info;
using input2;
using input2.tools;

namespace ClashDetection.TestPanel.Info
{
    public class LabelsFieldController : BaseSingleEditFieldController<LabelsEditableInfo.RefreshData, LabelsEditableInfo>, IToggleConsumer
    {
        private GUIMarkerEditTags6 editView;

        protected override bool HasLocalizableViewData => false;

        private EventedProperty<bool> isEditViewVisibleProp = new EventedProperty<bool>();

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;



        public LabelsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker, true) { }



        protected override LabelsEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.tagsInfo;
        }

        protected override LabelsEditableInfo.RefreshData GetViewData()
        {
            // Copies the tags, so later changes to the test do not change this data; null tags
            // become an empty list.
            var labels = clashTest.Data?.Tags == null ? new List<string>() : new List<string>(clashTest.Data.Tags);

            var labelsCount = labels.Count;
            // A dash stands in for an empty label list.
            var labelsCaption = labelsCount == 0 ? "-" : ListUtil.FormString(labels);

            return new LabelsEditableInfo.RefreshData() { labelsCaption = labelsCaption, labelsCount = labelsCount, baseData = GetBaseData() };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            // The picker is bound after base.SetView and comes from the same settings panel.
            editView = view.labelsPicker;
        }

        public override void ReleaseView()
        {
            base.ReleaseView();
            editView = null;
        }



        protected override void TryOpenEditView(bool hasAccess)
        {
            // Both lists are copies, so the picker cannot change the manager's labels or the
            // test's tags directly.
            var allLabels = new List<string>(ClashTestsManager.Instance.Labels);
            var selectedLabels = clashTest.Data?.Tags == null ? new List<string>() : new List<string>(clashTest.Data.Tags);

            var refreshData = new IssueInfoData.TagsEdit()
            {
                addAccessGranted = hasAccess,
                allTags = allLabels,
                OnCancel = EditView_OnCancel,
                OnReturn = EditView_OnReturn,
                selected = selectedLabels,
                contentType = IssueInfoData.TagsEdit.ContentType.Tags
            };

            editView.ToggleVisible(true);
            editView.Refresh(refreshData);

            // When the picker opens below the button, its height follows the free space below the
            // button; otherwise automatic height is turned off.
            if (DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, view.EditBtnTransform).IsBottom())
            {
                DropdownOpener.EvalFreeVerticalSpaceAtButton(view.EditBtnTransform, null, out int _, out int spaceBelow);
                editView.ToggleAutoUpdateHeight(true, spaceBelow);
            }
            else
            {
                editView.ToggleAutoUpdateHeight(false);
            }

            // Set last, after the picker is shown and placed.
            isEditViewVisibleProp.Value = true;
        }

        private void EditView_OnReturn(List<string> selection)
        {
            // The whole selection replaces the test's labels, then the picker is marked closed.
            ClashTestsManager.Instance.SetClashTestLabels(clashTest.Data, selection);
            isEditViewVisibleProp.Value = false;
        }

        private void EditView_OnCancel()
        {
            isEditViewVisibleProp.Value = false;
        }



        #region IToggleConsumer

        private IToggleConsumer editViewConsumer
        {
            get
            {
                return editView;
            }
        }

        public bool IsActive
        {
            get
            {
                // Inactive while no picker is bound, for example after ReleaseView.
                return editViewConsumer != null && editViewConsumer.IsActive;
            }
        }

        public void Consume(IReusableData inputData)
        {
            editViewConsumer?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Labels field controller");
            editViewConsumer?.Fill(log);
        }

        #endregion
    }
}
