/*
 * Binds a pen shape's border color and border weight controls to an MPPenInspectorModel and titles
 * the panel with the shape name. Awake wires the control events to model setters and
 * ChangeBorderWeight; writes are skipped when there is no model or the id is -1. The model's
 * OnModelWasChanged event triggers Refresh, which copies values back into the controls. Refresh
 * also blocks both border controls and their labels when the border line type is None. Expanding
 * the color list or unfolding the weight slider makes the title and the other border controls
 * passive, along with delete, until it closes.
 */
using System.Collections.Generic;
using ui.common;
using ui.text;
using UnityEngine;
using UnityEngine.UI;
using vim;
using iGUI;

namespace markup
{
    /// <summary>
    /// Unity adds a ui.common.Area to any GameObject this inspector is added to, and will not
    /// remove it while this component is attached.
    /// </summary>
    [RequireComponent(typeof(ui.common.Area))]
    public class PenInspector : BaseInspector
    {
        #region Fields

        private MPPenInspectorModel _model;

        //section 1
        [SerializeField] private ui.common.ComboBox borderColorComboBox;
        [SerializeField] private ui.text.FloatInputWithSlider borderWeightInput;

        [SerializeField] private ui.common.Element panelTitle;

        //labels
        [SerializeField] private Element borderTopBorder;
        [SerializeField] private Element borderColorLabel;
        [SerializeField] private Element borderWeightLabel;

        [SerializeField] private Element borderSectionBlocker;

        #endregion

        #region Properties

        /// <summary>
        /// The as cast stores null for any model that is not an MPPenInspectorModel, which detaches
        /// the current one.
        /// </summary>
        public override IInspectorModel Model { get => _model; set => ModelInternal = value as MPPenInspectorModel; }

        private MPPenInspectorModel ModelInternal
        {
            get => _model;
            set
            {
                // Assigning the same model again returns here, so Refresh is never subscribed
                // twice.
                if (_model == value)
                    return;

                if (_model != null)
                    _model.OnModelWasChanged -= Refresh;

                _model = value;

                if (_model != null)
                    _model.OnModelWasChanged += Refresh;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only the border color combo box's item list is returned.
        /// </summary>
        public override List<iGUIElement> GetComboboxes()
        {
            return new List<ComboBox> { borderColorComboBox }.ConvertAll(c => c.Items.GetComponent<iGUIElement>());
        }

        #region UnityCallbacks

        protected override void Awake()
        {
            base.Awake();

            // The blocker gets an empty click handler, so clicks on it run no action.
            borderSectionBlocker.clickCallback += delegate { };
            borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
            borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;

            borderColorComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                // The id is cast straight to ColorTypeEnum, so list ids must match the enum.
                ModelInternal.BorderColor = (ColorTypeEnum)id;
            };
            borderWeightInput.OnValueWasChandged += delegate(float value)
            {
                if (ModelInternal == null)
                    return;

                // The (int) cast truncates toward zero, so 4.8 stores 4.
                ModelInternal.BorderWeight = (int)value;
            };
            borderWeightInput.OnValueModifierWasChandged += delegate (float modifier)
            {
                if (ModelInternal == null)
                    return;

                // The modifier path applies a relative change through ChangeBorderWeight.
                ModelInternal.ChangeBorderWeight(modifier);
            };
        }

        protected virtual void Start()
        {
            Refresh();
        }

        #endregion

        protected override void Refresh()
        {
            // Nothing is updated while the holder is hidden.
            if (!holder.IsVisible())
                return;

            // The title is empty when there is no model or no ShapeName.
            panelTitle.label.text = ModelInternal?.ShapeName ?? "";
            borderColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BorderColor : 0;
            borderWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.BorderWeight : 0;

            // The controls are blocked only with a model whose BorderLineType is None; without a
            // model they stay unblocked.
            var blocked = ModelInternal != null && ModelInternal.BorderLineType == LineTypeEnum.None;
            borderWeightInput.Blocked = blocked;
            borderWeightLabel.Blocked = blocked;
            borderColorComboBox.Blocked = blocked;
            borderColorLabel.Blocked = blocked;
        }

        #endregion
        #region Events

        /// <summary>
        /// Makes the title and the weight input passive, enables the border section blocker and
        /// toggles delete.
        /// </summary>
        private void BlockElementsExeptBackgroundColor(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;

            borderSectionBlocker.setEnabled(isBlocked);

            borderWeightInput.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// While the color list is open, the title, top border and weight input and label go
        /// passive, along with delete.
        /// </summary>
        private void BlockElementsExeptBorderColor(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;

            borderTopBorder.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// While the weight slider is unfolded, the title, top border and color combo box and label
        /// go passive, along with delete.
        /// </summary>
        private void BlockElementsExeptBorderWeight(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        /// <summary>
        /// Makes the title and every border control and label passive, along with delete.
        /// </summary>
        private void BlockElementsExeptBorderLineType(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;

            borderTopBorder.Passive = isBlocked;
            borderColorComboBox.Passive = isBlocked;
            borderColorLabel.Passive = isBlocked;
            borderWeightInput.Passive = isBlocked;
            borderWeightLabel.Passive = isBlocked;
            ToogleDeletePassive(isBlocked);
        }

        #endregion
    }
}
