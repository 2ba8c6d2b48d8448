/*
 * Inspector panel for line and arrow markup. Edits flow from the combo boxes, inputs and swap
 * button straight into the model. The model's OnModelWasChanged calls Refresh, which writes the
 * model's values back into the controls. A line model disables the arrowhead section. While one
 * dropdown or value input is expanded, the matching BlockElementsExept method makes the other
 * controls passive and enables the opposite section's blocker; isBlocked false reverses this. With
 * no model, the controls show 0.
 */
using iGUI;
using System.Collections.Generic;
using UnityEngine;

namespace markup {
	[RequireComponent(typeof(ui.common.Area))]
	public class ArrowInspector : BaseInspector {
		private IArrowInspectorModel _model;
		public override IInspectorModel Model {
			get => this._model;
			// Models that are not IArrowInspectorModel are stored as null, so the panel then shows
			// its empty state.
			set => this.ModelInternal = value as IArrowInspectorModel;
		}
		private IArrowInspectorModel ModelInternal {
			get => this._model;
			set {
				// Setting the same model again does nothing, so Refresh is never subscribed twice.
				// The old model is unsubscribed before the swap so it can no longer refresh this
				// panel.
				if (this._model == value) {
					return;
				}
				if (this._model != null) {
					this._model.OnModelWasChanged -= this.Refresh;
				}
				this._model = value;
				if (this._model != null) {
					this._model.OnModelWasChanged += this.Refresh;
				}
			}
		}

		[SerializeField] private ui.common.Element arrowSection, lineTopBorder, lineColorLabel, lineWeightLabel, lineTypeLabel,
			arrowheadTopBorder, arrowheadSizeLabel, startArrowheadTypeLabel, endArrowheadTypeLabel, lineSectionBlocker, arrowheadSectionBlocker;

		[SerializeField] private ui.common.ComboBox lineColorComboBox, lineTypeComboBox, startArrowheadTypeComboBox, endArrowheadTypeComboBox;
		[SerializeField] private ui.text.FloatInputWithSlider lineWeightInput, arrowheadSizeInput;

		[SerializeField] private ui.common.Element swapArroheadTypes, panelTitle;

		/// <summary>
		/// Returns the Items element of each of the four combo boxes, not the boxes themselves.
		/// </summary>
		public override List<iGUIElement> GetComboboxes() => new List<ui.common.ComboBox>() { this.lineColorComboBox, this.lineTypeComboBox, this.startArrowheadTypeComboBox, this.endArrowheadTypeComboBox }.ConvertAll<iGUIElement>((c) => c.Items.GetComponent<iGUIElement>());

		protected override void Awake() {
			base.Awake();
			// The blockers get handlers that do nothing; they are only switched on and off by the
			// BlockElementsExept methods.
			this.arrowheadSectionBlocker.clickCallback += () => { };
			this.lineSectionBlocker.clickCallback += () => { };

			this.lineColorComboBox.OnExpandedChanged += this.BlockElementsExeptLineColor;
			this.lineWeightInput.OnIsUnfoldedWasChandged += this.BlockElementsExeptLineWeight;
			this.lineTypeComboBox.OnExpandedChanged += this.BlockElementsExeptLineType;
			this.startArrowheadTypeComboBox.OnExpandedChanged += this.BlockElementsExeptStartArrowheadType;
			this.endArrowheadTypeComboBox.OnExpandedChanged += this.BlockElementsExeptEndArrowheadType;
			this.arrowheadSizeInput.OnIsUnfoldedWasChandged += this.BlockElementsExeptArrowheadSize;

			this.lineColorComboBox.Items.OnSelectedItemWasChanged += (id) => {
				// An id of -1 is ignored and leaves the model unchanged; any other id is cast
				// directly to the enum.
				if (this.ModelInternal == null || id == -1)
					return;

				this.ModelInternal.LineColor = (vim.ColorTypeEnum)id;
			};
			this.lineWeightInput.OnValueWasChandged += (value) => {
				if (this.ModelInternal == null)
					return;

				// The float is truncated, so 2.7 becomes 2.
				this.ModelInternal.LineWeight = (int)value;
			};
			// Modifier changes go to the model's ChangeLineWeight instead of being set here.
			this.lineWeightInput.OnValueModifierWasChandged += (modifier) => {
				if (this.ModelInternal == null)
					return;

				this.ModelInternal.ChangeLineWeight(modifier);
			};
			this.lineTypeComboBox.Items.OnSelectedItemWasChanged += (id) => {
				if (this.ModelInternal == null || id == -1)
					return;

				this.ModelInternal.LineType = (LineTypeEnum)id;
			};
			this.startArrowheadTypeComboBox.Items.OnSelectedItemWasChanged += (id) => {
				if (this.ModelInternal == null || id == -1)
					return;

				this.ModelInternal.StartArrowheadType = (ArrowheadTypeEnum)id;
			};
			this.endArrowheadTypeComboBox.Items.OnSelectedItemWasChanged += (id) => {
				if (this.ModelInternal == null || id == -1)
					return;

				this.ModelInternal.EndArrowheadType = (ArrowheadTypeEnum)id;
			};
			this.arrowheadSizeInput.OnValueWasChandged += (value) => {
				if (this.ModelInternal == null)
					return;

				this.ModelInternal.ArrowheadSize = (int)value;
			};
			this.arrowheadSizeInput.OnValueModifierWasChandged += (modifier) => {
				if (this.ModelInternal == null)
					return;

				this.ModelInternal.ChangeArrowheadSize(modifier);
			};
			this.swapArroheadTypes.clickCallback += () => {
				if (this.ModelInternal == null)
					return;

				// Start is saved first because the next line overwrites it.
				var first = this.ModelInternal.StartArrowheadType;
				this.ModelInternal.StartArrowheadType = this.ModelInternal.EndArrowheadType;
				this.ModelInternal.EndArrowheadType = first;
			};

			// Arrowhead size is displayed through PercentFormatter.
			this.arrowheadSizeInput.FormatProvider = new PercentFormatter();
		}

		protected virtual void Start() {
			this.Refresh();
		}

		protected override void Refresh() {
			// Hidden panels skip the update; BaseInspector refreshes again from the holder's
			// enable callback.
			if (!holder.IsVisible())
				return;

			this.arrowSection.setEnabled(this.ModelInternal == null || !this.ModelInternal.isLine);
			this.lineColorComboBox.Items.SelectedItem = this.ModelInternal == null ? 0 : (long)this.ModelInternal.LineColor;
			this.lineWeightInput.ValueSilent = this.ModelInternal == null ? 0 : (int)this.ModelInternal.LineWeight;
			this.lineTypeComboBox.Items.SelectedItem = this.ModelInternal == null ? 0 : (long)this.ModelInternal.LineType;
			// Arrowhead controls are written only when the model is not a line, so a line model
			// leaves their last values in place.
			if (this.ModelInternal == null || !this.ModelInternal.isLine) {
				this.startArrowheadTypeComboBox.Items.SelectedItem = this.ModelInternal == null ? 0 : (long)this.ModelInternal.StartArrowheadType;
				this.endArrowheadTypeComboBox.Items.SelectedItem = this.ModelInternal == null ? 0 : (long)this.ModelInternal.EndArrowheadType;
				// Size is rounded up, so 2.1 shows as 3.
				this.arrowheadSizeInput.ValueSilent = this.ModelInternal == null ? 0 : Mathf.CeilToInt((float)this.ModelInternal.ArrowheadSize);
			}
			this.panelTitle.label = new GUIContent(this.ModelInternal != null && this.ModelInternal.isLine ? aux.UserText.MarkupEditor_LineInspector_Title : aux.UserText.MarkupEditor_ArrowInspector_Title);
		}

		/// <summary>
		/// With line colour open, the title and the rest of the line section's labels go passive,
		/// the arrowhead section is covered by its blocker, and delete goes passive too.
		/// </summary>
		private void BlockElementsExeptLineColor(bool isBlocked) {
			this.panelTitle.Passive = isBlocked;
			this.lineTopBorder.Passive = isBlocked;
			this.lineWeightLabel.Passive = isBlocked;
			this.lineTypeLabel.passive = isBlocked;
			this.arrowheadSectionBlocker.setEnabled(isBlocked);
			this.ToogleDeletePassive(isBlocked);
		}
		private void BlockElementsExeptLineWeight(bool isBlocked) {
			this.panelTitle.Passive = isBlocked;
			this.lineTopBorder.Passive = isBlocked;
			this.lineColorLabel.Passive = isBlocked;
			this.lineWeightLabel.Passive = isBlocked;
			this.lineColorComboBox.Passive = isBlocked;
			this.lineTypeComboBox.Passive = isBlocked;
			this.arrowheadSectionBlocker.setEnabled(isBlocked);
			this.ToogleDeletePassive(isBlocked);
		}
		private void BlockElementsExeptLineType(bool isBlocked) {
			this.panelTitle.Passive = isBlocked;
			this.lineTopBorder.Passive = isBlocked;
			this.lineColorLabel.Passive = isBlocked;
			this.lineWeightLabel.Passive = isBlocked;
			this.arrowheadSectionBlocker.setEnabled(isBlocked);
			this.ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// These mirror the line-section methods: the arrowhead section's other controls go passive
		/// and the line section gets its blocker.
		/// </summary>
		private void BlockElementsExeptStartArrowheadType(bool isBlocked) {
			this.panelTitle.Passive = isBlocked;
			this.arrowheadTopBorder.Passive = isBlocked;
			this.endArrowheadTypeLabel.Passive = isBlocked;
			this.arrowheadSizeLabel.Passive = isBlocked;
			this.arrowheadSizeInput.Passive = isBlocked;
			this.swapArroheadTypes.Passive = isBlocked;
			this.lineSectionBlocker.setEnabled(isBlocked);
			this.ToogleDeletePassive(isBlocked);
		}
		private void BlockElementsExeptEndArrowheadType(bool isBlocked) {
			this.panelTitle.Passive = isBlocked;
			this.arrowheadTopBorder.Passive = isBlocked;
			this.startArrowheadTypeLabel.Passive = isBlocked;
			this.arrowheadSizeLabel.Passive = isBlocked;
			this.arrowheadSizeInput.Passive = isBlocked;
			this.swapArroheadTypes.Passive = isBlocked;
			this.lineSectionBlocker.setEnabled(isBlocked);
			this.ToogleDeletePassive(isBlocked);
		}
		private void BlockElementsExeptArrowheadSize(bool isBlocked) {
			this.panelTitle.Passive = isBlocked;
			this.arrowheadTopBorder.Passive = isBlocked;
			this.startArrowheadTypeLabel.Passive = isBlocked;
			this.endArrowheadTypeLabel.Passive = isBlocked;
			this.startArrowheadTypeComboBox.Passive = isBlocked;
			this.endArrowheadTypeComboBox.Passive = isBlocked;
			this.swapArroheadTypes.Passive = isBlocked;
			this.lineSectionBlocker.setEnabled(isBlocked);
			this.ToogleDeletePassive(isBlocked);
		}
	}
}
