/*
 * Binds the parts of a ClashTestSettingsPanel to clash test data through controllers.
 * BaseFieldController captures a sub-view in SetView, and RefreshView pulls GetViewData into
 * view.Refresh; nothing happens while no view is bound. BaseSingleEditFieldController serves one
 * test, adds expand and edit clicks, and postpones refreshes to the view's tick through a dirty
 * flag. BaseMultiEditFieldController serves a list of tests and tracks whether its own edit view
 * is open. The concrete controllers cover the issue view settings popup and a checkout (lock)
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using ClashDetection.ClashIssueViewSettings;
using input2;
using info;
using issue.status;
using project.settings;
using Evvirel.Clashes;
using services;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using ClashDetection.IssueAutomation.Simple;

namespace ClashDetection.TestPanel.Info
{

    public abstract class BaseFieldController<VIEW_DATA, VIEW> : IFieldController
        where VIEW : class, IRefreshableBy<VIEW_DATA>
    {
        protected VIEW view;


        /// <summary>
        /// When false, RefreshLocale does nothing, because the view shows no language-dependent
        /// text.
        /// </summary>
        protected abstract bool HasLocalizableViewData { get; }

        protected abstract VIEW GetView(ClashTestSettingsPanel view);
        protected abstract VIEW_DATA GetViewData();


        public virtual void SetView(ClashTestSettingsPanel view)
        {
            // The sub-view is stored before the first refresh, so GetViewData runs with the view
            // already bound.
            this.view = GetView(view);
            RefreshView();
        }

        public virtual void ReleaseView()
        {
            this.view = null;
        }

        public void RefreshView()
        {
            // Refreshes requested after ReleaseView, such as late callbacks, are ignored.
            if (this.view != null)
            {
                VIEW_DATA viewData = GetViewData();
                this.view.Refresh(viewData);
            }
        }

        public void RefreshLocale()
        {
            if (HasLocalizableViewData)
            {
                RefreshView();
            }
        }
    }


    public abstract class BaseSingleEditFieldController<VIEW_DATA, VIEW>: BaseFieldController<VIEW_DATA, VIEW>, IExpandableFieldController
        where VIEW: class, ISingleEditFieldView<VIEW_DATA>
    {
        /// <summary>
        /// Set true when an edit click actually leaves the popup visible, and cleared on a tick
        /// once the edit view is no longer open from here.
        /// </summary>
        private EventedProperty<bool> isEditBtnLastClickSuccess = new EventedProperty<bool>();

        protected ClashTestDataWrapper clashTest;
        protected bool isViewDirty;

        /// <summary>
        /// Combines the last-click flag with the popup visibility; each change of it marks the view
        /// dirty.
        /// </summary>
        private AllTrueProps isEditViewOpenFromHere;

        private Func<bool> accessChecker;
        /// <summary>
        /// Editing is blocked only when this flag is set and the access check fails.
        /// </summary>
        private bool isBlockEditWhenNoAccess;
        private bool isExpanded;

        protected abstract void TryOpenEditView(bool hasAccess);


        public bool IsExpanded 
        { 
            get => isExpanded;
            // The setter marks the view dirty so the next tick redraws the expanded state.
            set
            {
                isExpanded = value;
                isViewDirty = true;
            }
        }

        protected abstract IGetEventedProperty<bool> IsEditViewVisibleProp { get; }


        public BaseSingleEditFieldController(ClashTestDataWrapper clashTest, Func<bool> accessChecker, bool isBlockEditWhenNoAccess = false) 
        {
            this.clashTest = clashTest;
            this.accessChecker = accessChecker;
            this.isBlockEditWhenNoAccess = isBlockEditWhenNoAccess;
        }


        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            isViewDirty = false;
            // Made visible after the base refresh has filled it.
            this.view.Visible = true;
            Subscribe();
        }

        public override void ReleaseView()
        {
            isViewDirty = false;
            this.view.Visible = false;
            Unsubscribe();
            base.ReleaseView();
        }


        protected virtual void Subscribe()
        {
            view.OnExpandClick += View_OnExpandClick;
            view.OnEditClick += View_OnEditClick;
            view.OnTick += View_OnTick;

            // Created once and reused across later SetView calls; only the handler is subscribed
            // again.
            if (isEditViewOpenFromHere == null) {
                isEditViewOpenFromHere = new AllTrueProps(isEditBtnLastClickSuccess, IsEditViewVisibleProp);
            }
            isEditViewOpenFromHere.OnChanged += IsEditViewOpenFromHere_OnChanged;
        }
        protected virtual void Unsubscribe()
        {
            isEditViewOpenFromHere.OnChanged -= IsEditViewOpenFromHere_OnChanged;
            view.OnExpandClick -= View_OnExpandClick;
            view.OnEditClick -= View_OnEditClick;
            view.OnTick -= View_OnTick;
        }

        protected ClashTestFieldEditableInfo.RefreshData GetBaseData()
        {
            // A null access checker means no access, so the field is view-only.
            bool hasAccess = accessChecker?.Invoke() ?? false;
            ClashTestFieldEditableInfo.RefreshData baseData = new ClashTestFieldEditableInfo.RefreshData();
            baseData.isExpanded = isExpanded;
            baseData.isViewOnly = !hasAccess;
            baseData.isEditViewOpen = isEditViewOpenFromHere?.Value ?? false;
            baseData.isEditBlocked = (isBlockEditWhenNoAccess && !hasAccess);
            baseData.warningCaption = GetWarningCaption();
            return baseData;
        }

        protected virtual string GetWarningCaption()
        {
            return null;
        }

        private void View_OnExpandClick()
        {
            isExpanded = !isExpanded;
            isViewDirty = true;
        }

        private void View_OnEditClick()
        {
            bool hasAccess = accessChecker?.Invoke() ?? false;
            TryOpenEditView(hasAccess);
            // Success is recorded only if the popup became visible during TryOpenEditView, so a
            // denied or failed open does not mark the edit view as open from here.
            if (IsEditViewVisibleProp.Value) {
                isEditBtnLastClickSuccess.Value = true;
            }
        }

        private void View_OnTick()
        {
            if (isViewDirty)
            {
                // Resetting the flag here means a popup later opened from elsewhere does not count
                // as opened from this field.
                if (!isEditViewOpenFromHere.Value)
                {
                    isEditBtnLastClickSuccess.Value = false;
                }
                isViewDirty = false;
                RefreshView();
            }
        }

        private void IsEditViewOpenFromHere_OnChanged(bool toggled)
        {
            isViewDirty = true;
        }
    }

    public class ClashIssueViewSettingsFieldController : BaseSingleEditFieldController<ClashTestFieldEditableInfo.RefreshData, ClashIssueViewSettingsEditableInfo>
    {
        private enum ATTypeEnum
        {
            White,
            NoAppearance,
            UserAT
        }

        /// <summary>
        /// Tracks the visibility of the ClashIssueViewSettings popup and serves as this
        /// controller's edit-view-visible property.
        /// </summary>
        PopupVisibilityObserver<ClashIssueViewSettings.ClashIssueViewSettings> isEditViewVisibleProp = new PopupVisibilityObserver<ClashIssueViewSettings.ClashIssueViewSettings>();

        protected override bool HasLocalizableViewData => true;

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;


        public ClashIssueViewSettingsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker) { }


        protected override ClashIssueViewSettingsEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.clashIssueViewSettingsInfo;
        }

        protected override ClashTestFieldEditableInfo.RefreshData GetViewData()
        {
            return GetBaseData();
        }


        protected override void TryOpenEditView(bool hasAccess)
        {
            SClashesTestIssueViewSettings? issueViewSettings = clashTest.Data?.Revision?.Customization?.IssueViewSettings;
            // Nothing opens when the test has no issue view settings.
            if (issueViewSettings != null)
            {
                ClashIssueViewSettings.ClashIssueViewSettings.Instance.Open(clashTest, issueViewSettings.Value, hasAccess, ClashIssueViewSettingsPopup_OnUserSelectionDone);
            }
        }

        private void ClashIssueViewSettingsPopup_OnUserSelectionDone(ClashIssueViewSettings.ClashIssueViewSettings.Result result)
        {
            // Canceled results are discarded; only confirmed settings are sent to the manager.
            if (!result.IsCanceled)
            {
                ClashTestsManager.Instance.SetClashTestClashIssueViewSettings(clashTest.Data, result.Settings, true);
            }
        }


        /// <summary>
        /// Collects the warning lines and returns them trimmed, so an empty string means no
        /// warning. For example, an appearance-template error plus a deleted model gives the error,
        /// a blank line, and then the deleted-model message.
        /// </summary>
        protected override string GetWarningCaption()
        {
            using SharedStringBuilder _ = new SharedStringBuilder(out var sb);
            SClashesTestIssueViewSettings? issueViewSettings = clashTest.Data?.Revision?.Customization?.IssueViewSettings;
            if (issueViewSettings != null) {
                
                var appearenceStruct = issueViewSettings.Value.IssueScreenshotSettings.Appearence;
                // An unrecognized integer type falls back to NoAppearance, which skips the
                // template check.
                if (EnumUtil.FromInt(appearenceStruct.Type, ATTypeEnum.NoAppearance) == ATTypeEnum.UserAT) {
                    var (isCantUseAT, cantUseATError) = ModelStateHelper.GetAppearenceTemplateWarning(appearenceStruct);
                    if (isCantUseAT) {
                        sb.AppendLine(cantUseATError);
                    }
                }
                // The levels and horizontal-extend checks apply only when the section box fits
                // around a level.
                if (ClashHelperShared.SectionBoxFitAroundAsEnum(issueViewSettings.Value) == ClashHelperShared.SectionBoxFitAround.Level)
                {
                    var (isCantUseLevels, cantUseLevelsError, _) = ModelStateHelper.GetCantUseLevelsWarning(clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed, VisualTabModelImpl.Instance?.Level.LinkIdNamed);
                    if (isCantUseLevels) 
                    {
                        sb.AppendLine(cantUseLevelsError);
                    }
                    // Only the out flag is used. True means the referenced horizontal-extend
                    // model no longer exists.
                    ClashHelperShared.RestoreHorizontalExtendModel(issueViewSettings.Value, out bool restored);
                    if (restored) 
                    {
                        if (sb.Length != 0) 
                        {
                            sb.AppendLine();
                        }
                        sb.AppendLine(UserText.ClashDetection_CantSyncIT_HorizontalExtendsModelDeleted);
                    }
                }
            }
            return sb.ToString().Trim();
        }
    }

    public class CheckoutTestsFieldController : BaseFieldController<SingleButtonInfo.RefreshData, SingleButtonInfo>
    {
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;
        protected override bool HasLocalizableViewData => false;


        public CheckoutTestsFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;
        }


        protected override SingleButtonInfo GetView(ClashTestSettingsPanel view)
        {
            return view.checkoutTestsInfo;
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            this.view.OnButtonClick += View_OnCheckoutClick;
        }

        public override void ReleaseView()
        {
            view.OnButtonClick -= View_OnCheckoutClick;
            base.ReleaseView();
        }

        protected override SingleButtonInfo.RefreshData GetViewData()
        {
            // Unlike the single-edit base, a null checker here counts as having rights.
            bool hasRights = accessChecker?.Invoke() ?? true;
            bool isAnyClashTestNotLockedByCurrentUserFromThisDevice = clashTests.Any(x => !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(x));
            bool isSomethingLockedBySomeoneElse = clashTests.Any(x => x.AccessState == eAccessState.LockedByUser);

            // Visible only with rights, at least one test not local or locked by the current user
            // on this device, and no test locked by another user. For example, one test locked
            // here and one unlocked shows the button; any LockedByUser test hides it.
            bool isVisible = (hasRights && isAnyClashTestNotLockedByCurrentUserFromThisDevice && !isSomethingLockedBySomeoneElse);
            return new SingleButtonInfo.RefreshData() {
                isVisible = isVisible,
                isInteractable = isVisible
            };
        }


        private void View_OnCheckoutClick()
        {
            var clashTestsApi = clashTests.ConvertAll(x => x.Data);
            // The completion callback refreshes, so the button's visibility reflects the new lock
            // state.
            ClashTestsManager.Instance.LockClashTestsOrShowError(clashTestsApi, OnCheckoutRequestDone);
        }

        private void OnCheckoutRequestDone()
        {
            RefreshView();
        }
    }



    public abstract class BaseMultiEditFieldController<VIEW_DATA, VIEW> :
        BaseFieldController<VIEW_DATA, VIEW>
        where VIEW : BaseEditableInfoView, IRefreshableBy<VIEW_DATA>
    {
        protected List<ClashTestDataWrapper> clashTests;
        /// <summary>
        /// True between a successful TryOpenEditView and HandleEditViewClosed; GetBaseData passes
        /// it to the view as isEditingNow.
        /// </summary>
        protected bool isEditViewOpen;

        public BaseMultiEditFieldController(List<ClashTestDataWrapper> clashTests) : base()
        {
            this.clashTests = clashTests;
        }


        protected IssueInfoData.BaseView GetBaseData(string warningCaption = null)
        {
            // EditHandler routes the view's edit button to View_OnEditClick, and from there to the
            // subclass's TryOpenEditView.
            return new IssueInfoData.BaseView() {
                showSelectionBackground = false,
                EditHandler = View_OnEditClick,
                isEditable = true,
                isEditingNow = isEditViewOpen,
                warningCaption = warningCaption
            };
        }

        protected void HandleEditViewClosed()
        {
            // The guard keeps repeated close notifications from refreshing more than once.
            if (isEditViewOpen)
            {
                isEditViewOpen = false;
                RefreshView();
            }
        }

        private void View_OnEditClick(RectTransform sourceTransform)
        {
            // Edit clicks are ignored while the view is open. A failed open leaves the flag false
            // and skips the refresh.
            if (!isEditViewOpen)
            {
                isEditViewOpen = TryOpenEditView(sourceTransform);
                if (isEditViewOpen)
                {
                    RefreshView();
                }
            }
        }



        /// <summary>
        /// Opens the edit UI anchored to sourceTransform and returns whether it opened; false
        /// leaves the field closed.
        /// </summary>
        protected abstract bool TryOpenEditView(RectTransform sourceTransform);
    }
}
