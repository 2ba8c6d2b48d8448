/*
 * Presents a profile step that applies a visual operation to a saved search set referenced by
 * setRef. It keeps the smart selection from the incoming operation and rebuilds the operation from
 * that selection and the current op data. Broken and changed flags are stored on the presenter and
 * pushed to the view only while one is bound; RefreshView reapplies them when a view is attached.
 * View clicks, including the warning button, are re-raised as presenter events.
 */
using System;
using static SceneBuilder;
using ui6;
using static ralveto.Project.Props5.Search;
using ViewerData.GUI_5.Common.DragNDrop;
using vim;
using ralveto;

namespace AppProfiler {
    public class SearchSetPresenter : AppearanceProfilerVisualOperationPresenterBase, IVisualOperation {
        private string title = aux.UserText.AP_SearchSet;
        private VisualOpData opData;

        public ralveto.Project.Props5.Search.SetRef setRef;
        private SmartSelection smartSelection;
        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;
        private string defaultBtnText => aux.UserText.AP_Presenters_Selection;
        /// <summary>
        /// Stored here so the states survive while no view exists and can be reapplied in
        /// RefreshView.
        /// </summary>
        public bool IsBroken;
        public bool IsChanged;
        public LinkFoundStatusEnum LinkFoundStatus;
        private string searchSetName;

        public SceneBuilder.VisualOperationEnum visualOperation => opData.op;
        public UnityEngine.Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }
        public SmartSelection SmartSelection => smartSelection;
        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnClickOnTitle;
        public event Action OnChangeOperationClicked;
        public event Action OnWarningButtonClicked;

        /// <summary>
        /// Unlike property conditions, there are no required fields; the step is dropped only when
        /// no operation is chosen.
        /// </summary>
        public bool NeedRemoveBeforeApply => visualOperation == SceneBuilder.VisualOperationEnum.None;

        /// <summary>
        /// Fixed height of 72, independent of width or set name.
        /// </summary>
        public float height => 24f + 48f;

        public SearchSetPresenter(VisualOperation operation, SetRef setRef, AppearanceProfilerElementVisualOperation prefab, Dropdown setDropdown, Dropdown operationDropdown, LinkFoundStatusEnum linkFoundStatus) : base(prefab) {
            opData = VisualOpData.CreateFromOP(operation);
            smartSelection = operation.Selection;
            ConditionType = ConditionType.SearchSet;
            this.setRef = setRef;
            // searchSetName is still null here, so GetSetName resolves it before any view shows
            // it.
            searchSetName = GetSetName();
            LinkFoundStatus = linkFoundStatus;
            // Runs before the dropdowns are assigned; if no view is bound yet, it only records
            // IsBroken.
            RefreshIsBrokenStatus(linkFoundStatus);
            settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;
        }

        /// <summary>
        /// Resolves lazily and caches the result. It prefers the loaded set's name looked up by
        /// GUID, then falls back to the last path segment. If neither is available, the name stays
        /// empty and the lookup is retried on the next call.
        /// </summary>
        public string GetSetName() {
            if (string.IsNullOrEmpty(searchSetName)) {
                var ms = vim.Marker.api.SearchSets.GetLoaded(setRef.GUID);
                if (ms != null) {
                    searchSetName = ms.Name;
                } else if (setRef.Path != null && setRef.Path.Count > 0) {
                    searchSetName = setRef.Path[setRef.Path.Count - 1];
                }
            }
            return searchSetName;
        }

        public void RefreshLayout() {
            if (IsViewExist) {
                View.RefreshLayoutGroup();
            }
        }

        private void RefreshIsBrokenStatus(LinkFoundStatusEnum linkFoundStatus) {
            // Any status other than Ok counts as broken.
            bool hasBrokenLink = linkFoundStatus != LinkFoundStatusEnum.Ok;
            SetIsBroken(hasBrokenLink);
        }

        public VisualOperation GetOperation() {
            // Uses the selection captured at construction, so changing setRef does not affect the
            // produced operation.
            return SceneBuilder.VisualOperation.SafeCreate(smartSelection, opData);
        }

        protected override void RefreshView() {
            View.SetTitle(title);
            View.Refresh(visualOperation, operationColor);
            View.SetConditionType(ConditionType);
            View.SetSearchsetName(searchSetName);
            View.SetCustomSelectionBtnText(defaultBtnText);
            View.SetSettingsDropdown(settingsDropdown);
            View.SetVisualOperationDropdown(operationDropdown);
            // Reapplies the stored flags so that a newly bound view matches the presenter's state.
            SetIsBroken(IsBroken);
            SetIsChanged(IsChanged);
        }

        public void SetOperation(VisualOpData opData) {
            this.opData = opData;
            if (IsViewExist) {
                View.Refresh(visualOperation, operationColor);
            }
        }
        protected override void SubscribeForView() {
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnClickOnTitle += View_ClickOnTitle;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
            View.OnSetWarningButtonClicked += View_WarningButton_ClickHandler;
        }

        protected override void UnsubscribeFromView() {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnClickOnTitle -= View_ClickOnTitle;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
            View.OnSetWarningButtonClicked -= View_WarningButton_ClickHandler;
        }

        private void View_WarningButton_ClickHandler() {
            OnWarningButtonClicked?.Invoke();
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
        
        public void SetIsBroken(bool value) {
            IsBroken = value;
            if (IsViewExist) {
                View.SetSearchSetIsBroken(value);
            }
        }

        public void SetIsChanged(bool value) {
            IsChanged = value;
            if (IsViewExist) {
                View.SetSearchSetIsChanged(value);
            }
        }

        /// <summary>
        /// Adds nothing to the list.
        /// </summary>
        public void GetActiveGesturesBlockers(System.Collections.Generic.List<UnityEngine.RectTransform> list) { }
    }
}
