/*
 * Inspector panel that edits a shape's background and border style through an
 * IPrimitiveInspectorModel. Awake wires each control so that user picks are written into the
 * model. The model's change event calls Refresh, which pushes the values back into the controls
 * and locks fields that have no effect. When a combo box or slider unfolds, the matching
 * BlockElementsExept method makes the other controls passive and enables a blocker over the other
 * section.
 */
using System.Collections.Generic;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;
using vim;

namespace markup
{
	[RequireComponent(typeof (Area))]
	public abstract class PrimitiveInspector : BaseInspector
	{
		private IPrimitiveInspectorModel _model;

		[SerializeField]
		private ComboBox backgroundColorComboBox;

		[SerializeField]
		private ComboBox backgroundOpacityComboBox;

		[SerializeField]
		private ComboBox borderColorComboBox;

		[SerializeField]
		private FloatInputWithSlider borderWeightInput;

		[SerializeField]
		private ComboBox borderLineTypeComboBox;

		[SerializeField]
		private Element panelTitle;

		[SerializeField]
		private Element backgroundTopBorder;

		[SerializeField]
		private Element backgroundColorLabel;

		[SerializeField]
		private Element backgroundOpacityLabel;

		[SerializeField]
		private Element borderTopBorder;

		[SerializeField]
		private Element borderColorLabel;

		[SerializeField]
		private Element borderWeightLabel;

		[SerializeField]
		private Element borderLineTypeLabel;

		[SerializeField]
		private Element backgroundSectionBlocker;

		[SerializeField]
		private Element borderSectionBlocker;

		public override IInspectorModel Model
		{
			get { return _model; }

			// An object that is not an IPrimitiveInspectorModel becomes null through the as-cast,
			// which detaches the current model; the controls then fall back to zero on the next
			// Refresh.
			set { ModelInternal = value as IPrimitiveInspectorModel; }
		}

		private IPrimitiveInspectorModel ModelInternal
		{
			get { return _model; }

			set
			{
				// Assigning the same model returns early, so Refresh is never subscribed twice. A
				// different model moves the subscription from the old model to the new one.
				if (_model == value) {
					return;
				}

				if (_model != null) {
					_model.OnModelWasChanged -= Refresh;
				}

				_model = value;

				if (_model != null) {
					_model.OnModelWasChanged += Refresh;
				}
			}
		}

		/// <summary>
		/// Returns the item lists of the four combo boxes, not the boxes themselves; the border
		/// weight slider is not included.
		/// </summary>
		public override List<iGUIElement> GetComboboxes()
		{
			return new List<ComboBox> {
				backgroundColorComboBox,
				backgroundOpacityComboBox,
				borderColorComboBox,
				borderLineTypeComboBox
			}.ConvertAll(c => c.Items.GetComponent<iGUIElement>());
		}

		protected override void Awake()
		{
			base.Awake();
			// The blockers are given empty click handlers, so a click on an enabled blocker does
			// nothing.
			borderSectionBlocker.clickCallback += () => { };
			backgroundSectionBlocker.clickCallback += () => { };
			backgroundColorComboBox.Items.OnSelectedItemWasChanged += id => {
				// An id of -1 is ignored. Any other id is cast straight to the enum, so the item
				// order in each list must match the enum's numeric values.
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BackgroundColor = (ColorTypeEnum) id;
			};

			backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
			backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;
			borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
			borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
			borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

			backgroundOpacityComboBox.Items.OnSelectedItemWasChanged += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BackgroundOpacity = (OpacityTypeEnum) id;
			};

			borderColorComboBox.Items.OnSelectedItemWasChanged += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BorderColor = (ColorTypeEnum) id;
			};

			borderWeightInput.OnValueWasChandged += value => {
				if (ModelInternal == null) {
					return;
				}

				// The slider value is truncated toward zero, so 2.9 becomes weight 2.
				ModelInternal.BorderWeight = (int) value;
			};

			borderWeightInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) {
					return;
				}

				// Step changes from the slider are passed as a modifier for the model to apply
				// itself, rather than as an absolute value.
				ModelInternal.ChangeBorderWeight(modifier);
			};

			borderLineTypeComboBox.Items.OnSelectedItemWasChanged += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BorderLineType = (LineTypeEnum) id;
			};
		}

		protected virtual void Start()
		{
			// Fills the controls once at start, before any model change event has fired.
			Refresh();
		}

		protected override void Refresh()
		{
			// Hidden panels are not updated; changes made while hidden appear only after a later
			// Refresh once the holder is visible.
			if (!iGUIHelper.IsVisible(holder)) {
				return;
			}

			// With no model, every control falls back to item or value 0.
			backgroundColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BackgroundColor : 0;
			backgroundOpacityComboBox.Items.SelectedItem =
				ModelInternal != null ? (int) ModelInternal.BackgroundOpacity : 0;
			borderColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BorderColor : 0;
			borderWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.BorderWeight : 0;
			borderLineTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BorderLineType : 0;
			// Background colour locks when opacity equals the enum's zero value, and border weight
			// and colour lock when line type is zero. Both also lock when there is no model.
			var isBackgroundLock = ModelInternal == null || ModelInternal.BackgroundOpacity == 0;
			backgroundColorComboBox.Blocked = isBackgroundLock;
			backgroundColorLabel.Blocked = isBackgroundLock;
			var isBorderLock = ModelInternal == null || ModelInternal.BorderLineType == 0;
			borderWeightInput.Blocked = isBorderLock;
			borderWeightLabel.Blocked = isBorderLock;
			borderColorComboBox.Blocked = isBorderLock;
			borderColorLabel.Blocked = isBorderLock;
		}

		/// <summary>
		/// Each BlockElementsExept method receives the expanded state, so the same call blocks on
		/// open and releases on close. The open control and its label stay active, the other
		/// controls go passive, and the other section's blocker is enabled.
		/// </summary>
		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			backgroundTopBorder.Passive = isBlocked;
			backgroundOpacityComboBox.Passive = isBlocked;
			backgroundOpacityLabel.Passive = isBlocked;
			borderSectionBlocker.setEnabled(isBlocked);
			borderWeightInput.Passive = isBlocked;
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			backgroundTopBorder.Passive = isBlocked;
			backgroundColorComboBox.Passive = isBlocked;
			backgroundColorLabel.Passive = isBlocked;
			borderSectionBlocker.setEnabled(isBlocked);
			borderWeightInput.Passive = isBlocked;
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBorderColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			borderTopBorder.Passive = isBlocked;
			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;
			borderLineTypeComboBox.Passive = isBlocked;
			borderLineTypeLabel.Passive = isBlocked;
			backgroundSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBorderWeight(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			borderTopBorder.Passive = isBlocked;
			borderColorComboBox.Passive = isBlocked;
			borderColorLabel.Passive = isBlocked;
			borderLineTypeComboBox.Passive = isBlocked;
			borderLineTypeLabel.Passive = isBlocked;
			backgroundSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBorderLineType(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			borderTopBorder.Passive = isBlocked;
			borderColorComboBox.Passive = isBlocked;
			borderColorLabel.Passive = isBlocked;
			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;
			backgroundSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}
	}
}
