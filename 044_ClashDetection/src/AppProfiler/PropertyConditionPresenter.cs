/*
 * Presents one property-condition step of an appearance profile. It holds the condition data,
 * flags and chosen visual operation, and turns them into a search SetCondition and then into a
 * VisualOperation over a smart selection. While a view is bound, RefreshView pushes state into it,
 * and the presenter re-raises the view's clicks as its own events. Edits made in the view replace
 * PropConditionData and raise OnChangeProperties. Height is cached: it is measured from the view
 * when one exists and otherwise estimated from the prefab, so layout can be computed before a view
 * is created.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder;
using ui6;
using static ralveto.Project.Props5.Search;
using ViewerData.GUI_5.Common.DragNDrop;
using vim;

namespace AppProfiler {
    public class PropertyConditionPresenter : AppearanceProfilerVisualOperationPresenterBase, IVisualOperation {
        private string title = aux.UserText.AP_PropertyCondition;
        private VisualOpData opData;
        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;
        private float availableWidth;
        /// <summary>
        /// Starts at -1 but is overwritten by the estimate in the constructor, and later by
        /// measurements whenever a view is bound or resized.
        /// </summary>
        private float cachedHeight = -1;

        /// <summary>
        /// Passed to GetSetConditionFromTokens when building the set condition; ElementsOnly
        /// selects the resolution filter.
        /// </summary>
        public bool IsPrune;
        public bool ElementsOnly;

        public SceneBuilder.VisualOperationEnum visualOperation => opData.op;
        public UnityEngine.Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }
        public PropertyConditionData PropConditionData { get; private set; }
        public PropertyCondition.FlagsEnum Flags { get; private set; }
        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnChangeOperationClicked;
        public event Action OnChangeProperties;

        /// <summary>
        /// The step must be dropped before applying when any required field is empty or no
        /// operation is chosen.
        /// </summary>
        public bool NeedRemoveBeforeApply => !PropConditionData.IsAllRequiredFieldsFilled || visualOperation == SceneBuilder.VisualOperationEnum.None;

        /// <summary>
        /// Adds 24 to the cached condition height; for example, a cached 40 gives 64.
        /// </summary>
        public float height => 24f + cachedHeight;

        public PropertyConditionPresenter(SceneBuilder.VisualOperation operation, PropertyConditionData propConditionData, PropertyCondition.FlagsEnum flags, AppearanceProfilerElementVisualOperation prefab, Dropdown setDropdown, Dropdown operationDropdown, float availableWidth, bool isPrune, bool isElementsOnly) : base(prefab) {
            opData = VisualOpData.CreateFromOP(operation);
            ConditionType = ConditionType.PropertyCondition;
            IsPrune = isPrune;
            ElementsOnly = isElementsOnly;

            PropConditionData = propConditionData;
            Flags = flags;
            settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;
            this.availableWidth = availableWidth;
            // Must run after PropConditionData and Flags are assigned, because the estimate builds
            // a values caption from GetPropCondition.
            RefreshCachedHeightByEstimate(availableWidth);
        }

        public ralveto.Project.Props5.Search.PropertyCondition GetPropCondition() {
            // Returns null until every required field is filled, so callers must handle null.
            if (!PropConditionData.IsAllRequiredFieldsFilled) {
                return null;
            }

            return HelperV5.CreatePropertyCondition(PropConditionData, Flags);
        }

        public ralveto.Project.Props5.Search.SetCondition GetCondition() {
            if (!PropConditionData.IsAllRequiredFieldsFilled) {
                return null;
            }

            // A single-token list, so the resulting set is defined by this one condition alone.
            List<Set.Token> tokens = new List<Set.Token> {
                new Set.Token(Set.TokenEnum.Condition, GetPropCondition()),
            };

            return HelperV5.GetSetConditionFromTokens(tokens, IsPrune, HelperV5.GetSSetResolutionFilter(ElementsOnly));
        }

        /// <summary>
        /// Raises OnChangeProperties so listeners can rebuild the condition with the new flags.
        /// </summary>
        public void SetFlags(PropertyCondition.FlagsEnum flags) {
            Flags = flags;
            OnChangeProperties?.Invoke();
        }

        public void RefreshLayout() {
            if (IsViewExist) {
                View.RefreshLayoutGroup();
            }
        }

        /// <summary>
        /// Rebuilds PropertyConditionData from the condition to read its values. It returns an
        /// empty string when the condition is null (fields incomplete) or has no values.
        /// </summary>
        private string GetValuesCaption(ralveto.Project.Props5.Search.PropertyCondition propCondition) {
            string valueText = string.Empty;
            if (propCondition != null) {
                PropertyConditionData propData = new PropertyConditionData(propCondition);
                if (propData.Values != null) {
                    valueText = propData.Values.FormString(9);
                }
            }

            return valueText;
        }

        /// <summary>
        /// Uses the real view's measurement when bound; otherwise it falls back to the prefab
        /// estimate for the new width.
        /// </summary>
        public void RefreshHeightByWidth(float availableWidth) {
            this.availableWidth = availableWidth;
            if (IsViewExist) {
                View.PropsRefreshSize(availableWidth);
                cachedHeight = View.PropertyConditionHeight;
            } else {
                RefreshCachedHeightByEstimate(availableWidth);
            }
        }

        private void RefreshCachedHeightByEstimate(float availableWidth) {
            this.availableWidth = availableWidth;
            cachedHeight = prefab.GetEstimatePropertyConditionHeight(availableWidth, GetValuesCaption(GetPropCondition()));
        }

        /// <summary>
        /// Stores the operation in every case; the view is refreshed only if bound, and an unbound
        /// view picks up the operation later in RefreshView.
        /// </summary>
        public void SetOperation(VisualOpData opData) {
            this.opData = opData;
            if (IsViewExist) {
                View.Refresh(visualOperation, operationColor);
            }
        }

        /// <summary>
        /// PropsRefreshSize runs before PropertyConditionHeight is read, so the cached height
        /// matches the current width.
        /// </summary>
        protected override void RefreshView() {
            View.Refresh(visualOperation, operationColor);
            View.SetTitle(title);
            View.SetConditionType(ConditionType);
            View.SetPropertyCondition(PropConditionData);
            View.PropsRefreshSize(availableWidth);
            View.SetSettingsDropdown(settingsDropdown);
            View.SetVisualOperationDropdown(operationDropdown);
            View.SetSearchSetIsChanged(false);

            cachedHeight = View.PropertyConditionHeight;
        }

        protected override void SubscribeForView() {
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
            View.OnPropertyConditionChanged += View_OnChangeConditionProperty;
        }

        protected override void UnsubscribeFromView() {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
            View.OnPropertyConditionChanged -= View_OnChangeConditionProperty;
        }

        /// <summary>
        /// Only replaces the stored data and notifies listeners; the cached height is not
        /// remeasured here.
        /// </summary>
        private void View_OnChangeConditionProperty(PropertyConditionData condition) {
            PropConditionData = condition;
            OnChangeProperties?.Invoke();
        }

        private void View_OnChangeOperationClicked() {
            OnChangeOperationClicked?.Invoke();
        }

        private void Remove_ClickHandler() {
            OnClickRemove?.Invoke();
        }

        private void Settings_ClickHandler() {
            OnClickSettings?.Invoke();
        }

        /// <summary>
        /// Wraps the single set condition in a smart selection in Selected mode. With incomplete
        /// fields, GetCondition returns null and that null is what goes into the list.
        /// </summary>
        public SceneBuilder.VisualOperation GetOperation() {
            return SceneBuilder.VisualOperation.SafeCreate(new SceneBuilder.SmartSelection(
                ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum.Selected,
                new List<ralveto.Project.Props5.Search.Condition> { GetCondition() }
            ), opData);
        }

        /// <summary>
        /// Adds the view's blockers only while a view is bound; otherwise the list is left
        /// untouched.
        /// </summary>
        public void GetActiveGesturesBlockers(List<UnityEngine.RectTransform> list) {
            if (IsViewExist) {
                View.GetActiveGesturesBlockers(list);
            }
        }
    }
}
