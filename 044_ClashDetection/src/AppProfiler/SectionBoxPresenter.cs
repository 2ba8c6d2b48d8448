/*
 * Presents a profile step for a custom (section box) selection. It keeps the smart selection from
 * the incoming operation and lets the user change only the visual operation applied to it. View
 * clicks are re-raised as presenter events. It has no broken state, and its view's changed marker
 * is cleared on every refresh.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder;
using ui6;
using ViewerData.GUI_5.Common.DragNDrop;
using vim;

namespace AppProfiler {
    public class SectionBoxPresenter : AppearanceProfilerVisualOperationPresenterBase, IVisualOperation {
        /// <summary>
        /// Read through a property, so the localized text is fetched on each access.
        /// </summary>
        private string title => aux.UserText.AP_Presenters_SectionBox;
        private VisualOpData opData;
        private SmartSelection smartSelection;
        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;
        
        public SceneBuilder.VisualOperationEnum visualOperation => opData.op;
        public UnityEngine.Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }
        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnClickOnTitle;
        public event Action OnChangeOperationClicked;
        
        /// <summary>
        /// The step is dropped before applying only when no operation is chosen.
        /// </summary>
        public bool NeedRemoveBeforeApply => visualOperation == SceneBuilder.VisualOperationEnum.None;

        /// <summary>
        /// Fixed height of 72, the same as a search-set step.
        /// </summary>
        public float height => 24f + 48f;

        public SectionBoxPresenter(VisualOperation operation, AppearanceProfilerElementVisualOperation prefab, Dropdown setDropdown, Dropdown operationDropdown) : base(prefab) {
            opData = VisualOpData.CreateFromOP(operation);
            ConditionType = ConditionType.CustomSelection;
            // Stored unchanged; GetOperation pairs it with whatever op data is current.
            smartSelection = operation.Selection;
            settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;
        }

        public void RefreshLayout() {
            if (IsViewExist) {
                View.RefreshLayoutGroup();
            }
        }

        protected override void RefreshView() {
            View.Refresh(visualOperation, operationColor);
            View.SetConditionType(ConditionType);
            View.SetTitle(title);
            View.SetCustomSelectionBtnText(aux.UserText.AP_Presenters_Selection);
            View.SetSettingsDropdown(settingsDropdown);
            View.SetVisualOperationDropdown(operationDropdown);
            // This step type never shows the changed marker.
            View.SetSearchSetIsChanged(false);
        }

        protected override void SubscribeForView() {
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnClickOnTitle += View_ClickOnTitle;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
        }

        protected override void UnsubscribeFromView() {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnClickOnTitle -= View_ClickOnTitle;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
        }

        private void View_OnChangeOperationClicked() {
            OnChangeOperationClicked?.Invoke();
        }

        private void View_ClickOnTitle() {
            OnClickOnTitle?.Invoke();
        }

        private void Remove_ClickHandler() {
            OnClickRemove?.Invoke();
        }

        private void Settings_ClickHandler() {
            OnClickSettings?.Invoke();
        }

        public VisualOperation GetOperation() {
            return VisualOperation.SafeCreate(smartSelection, opData);
        }

        /// <summary>
        /// Stores the operation in every case; an unbound view receives it later through
        /// RefreshView.
        /// </summary>
        public void SetOperation(VisualOpData opData) {
            this.opData = opData;
            if (IsViewExist) {
                View.Refresh(visualOperation, operationColor);
            }
        }

        /// <summary>
        /// Adds nothing to the list.
        /// </summary>
        public void GetActiveGesturesBlockers(List<UnityEngine.RectTransform> list) { }
    }
}
