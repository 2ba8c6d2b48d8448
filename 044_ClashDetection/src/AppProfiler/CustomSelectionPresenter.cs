/*
 * Presents one custom-selection entry in the appearance profiler. The constructor captures the
 * operation's selection and visual data and derives a button caption from the selection. Every
 * refresh pushes the title, caption, operation, colour and the two shared dropdowns into the view.
 * Clicks on the view (remove, settings, title, change operation) are re-raised as this presenter's
 * own events; they are wired in SubscribeForView and removed in UnsubscribeFromView. SetOperation
 * replaces the visual data, and GetOperation rebuilds a VisualOperation from the stored selection
 * plus the current visual data.
 */
using static SceneBuilder;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using ViewerData.GUI_5.Common.DragNDrop;
using static ralveto.Project.Props5.Search;

namespace AppProfiler
{
    public class CustomSelectionPresenter : AppearanceProfilerVisualOperationPresenterBase,
                                            IVisualOperation,
                                            IDrawableCustomHeight,
                                            IDragNDropItem
    {
        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnClickOnTitle;
        public event Action OnChangeOperationClicked;

        private string title => aux.UserText.AP_Presenters_CustomSelection;
        private string btnText;

        private VisualOpData opData;
        private SmartSelection smartSelection;
        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;
        
        private string defaultBtnText => aux.UserText.AP_Presenters_Selection;

        public VisualOperationEnum visualOperation => opData.op;
        public UnityEngine.Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }
        public bool NeedRemoveBeforeApply => visualOperation == VisualOperationEnum.None;

        /// <summary>
        /// The row height is fixed at 72 units (24 + 48), whatever the caption or title.
        /// </summary>
        public float height => 24f + 48f;


        public CustomSelectionPresenter(VisualOperation operation,
                                        AppearanceProfilerElementVisualOperation prefab,
                                        Dropdown setDropdown,
                                        Dropdown operationDropdown) : base(prefab)
        {
            // smartSelection must be assigned before UpdateBtnText runs, because the caption is
            // read from its items. The dropdowns are only stored here and reach the view in
            // RefreshView.
            opData = VisualOpData.CreateFromOP(operation);
            ConditionType = ConditionType.CustomSelection;
            smartSelection = operation.Selection;
            UpdateBtnText();
            settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;
        }

        public void RefreshLayout()
        {
            if (IsViewExist)
            {
				View.RefreshLayoutGroup();
			}
        }

        void UpdateBtnText()
        {
            // The generic selection caption is kept unless the selection holds exactly one
            // SelectionCondition that itself has exactly one entity and a SceneBuilder instance
            // exists. For example, one condition with one entity shows that entity's tree name,
            // with "Unknown" passed as the fallback. Two conditions, or one condition with three
            // entities, keep the default.
            var btnText = defaultBtnText;
            if (smartSelection.Items.Count == 1 && smartSelection.Items[0] is SelectionCondition sc)
            {
                if (sc.Count == 1)
                {
                    var entity = sc.Items[0];
                    if (SceneBuilder.Instance != null)
                    {
                        btnText = SceneBuilder.Instance.TreeModel.GetEvvirelName(entity, "Unknown");
                    }
                }
            }
            // The caption is computed only in the constructor, so it is not recomputed from the
            // selection afterwards.
            this.btnText = btnText;
        }

        public void SetOperation(VisualOpData opData)
        {
            this.opData = opData;
            // Without a view the new data is only stored. RefreshView reads the same fields, so a
            // later refresh picks it up.
            if (IsViewExist)
            {
                View.Refresh(visualOperation, operationColor);
            }
        }

        protected override void RefreshView()
        {
            View.Refresh(visualOperation, operationColor);
            View.SetConditionType(ConditionType);
            View.SetTitle(title);
            View.SetCustomSelectionBtnText(btnText);
            View.SetVisualOperationDropdown(operationDropdown);
            View.SetSettingsDropdown(settingsDropdown);
            // Each refresh resets the view's changed marker to false.
            View.SetSearchSetIsChanged(false);
        }

        protected override void SubscribeForView()
        {
            // Keep these four handlers in step with UnsubscribeFromView; otherwise a handler stays
            // attached to the view after unsubscription.
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnClickOnTitle += View_ClickOnTitle;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnClickOnTitle -= View_ClickOnTitle;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
        }

        private void View_OnChangeOperationClicked()
        {
            OnChangeOperationClicked?.Invoke();
        }

        private void View_ClickOnTitle()
        {
            OnClickOnTitle?.Invoke();
        }

        private void Remove_ClickHandler()
        {
            OnClickRemove?.Invoke();
        }

        private void Settings_ClickHandler()
        {
            OnClickSettings?.Invoke();
        }

        public VisualOperation GetOperation()
        {
            // Combines the selection captured at construction with the latest opData. Changes made
            // through SetOperation are therefore reflected, but the selection always comes from
            // construction.
            return VisualOperation.SafeCreate(smartSelection, opData);
        }

        /// <summary>
        /// Adds nothing to the list, so this entry contributes no gesture blockers.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
        }
    }
}
