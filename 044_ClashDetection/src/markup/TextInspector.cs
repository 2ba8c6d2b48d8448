/*
 * Inspector panel for text markups that edits text colour, size and alignment, plus background and
 * border style, through an ITextInspectorModel. Awake wires each control to write into the model.
 * The model's change event triggers Refresh, which pushes the model back into every control and
 * locks fields that have no effect. The controls sit in three sections, each with a blocker.
 * Unfolding one control makes the rest of its own section passive and enables the blockers of the
 * other two; folding it reverses this.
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
	public class TextInspector : BaseInspector
	{
		private ITextInspectorModel _model;

		[SerializeField]
		private ComboBox textColorComboBox;

		[SerializeField]
		private FloatInputWithSlider textSizeInput;

		[SerializeField]
		private RadioGroup textAlignmentGroup;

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
		private Element textTopBorder;

		[SerializeField]
		private Element textColorLabel;

		[SerializeField]
		private Element textSizeLabel;

		[SerializeField]
		private Element textAlignmentLabel;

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
		private Element section1Blocker;

		[SerializeField]
		private Element section2Blocker;

		[SerializeField]
		private Element section3Blocker;

		public override IInspectorModel Model
		{
			get { return _model; }

			// An assigned object that is not an ITextInspectorModel becomes null through the
			// as-cast, detaching the current model.
			set { ModelInternal = value as ITextInspectorModel; }
		}

		private ITextInspectorModel ModelInternal
		{
			get { return _model; }

			set
			{
				// Re-assigning the same model returns before touching the event, so Refresh is
				// never subscribed twice to one model.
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
		/// Returns the item lists of the five combo boxes; the two sliders and the alignment group
		/// are not included.
		/// </summary>
		public override List<iGUIElement> GetComboboxes()
		{
			return new List<ComboBox> {
				textColorComboBox,
				backgroundColorComboBox,
				backgroundOpacityComboBox,
				borderColorComboBox,
				borderLineTypeComboBox
			}.ConvertAll(c => c.Items.GetComponent<iGUIElement>());
		}

		protected override void Awake()
		{
			base.Awake();
			// section1Blocker to section3Blocker cover the text, background and border sections in
			// that order, as the blocking methods below show. Each gets an empty click handler, so
			// a click on an enabled blocker does nothing.
			section1Blocker.clickCallback += () => { };
			section2Blocker.clickCallback += () => { };
			section3Blocker.clickCallback += () => { };
			textColorComboBox.OnExpandedChanged += BlockElementsExeptTextColor;
			textSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptTextSizeInput;
			backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
			backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;
			borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
			borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
			borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

			// These handlers listen to OnItemWasClicked, where PrimitiveInspector listens to
			// OnSelectedItemWasChanged. An id of -1 is ignored; any other id is cast straight to
			// the enum, so the item order must match the enum's numeric values.
			textColorComboBox.Items.OnItemWasClicked += (id) => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.TextColor = (ColorTypeEnum) id;
			};

			// Text size from the slider is truncated to an int, so 11.7 becomes 11.
			textSizeInput.OnValueWasChandged += value => {
				if (ModelInternal == null) {
					return;
				}

				ModelInternal.TextSize = (int) value;
			};

			// A step change is passed on as a modifier for the model to apply, not as a new
			// absolute size.
			textSizeInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) {
					return;
				}

				ModelInternal.ChangeTextSize(modifier);
			};

			// Alignment uses the radio group's own click event, and its item ids are cast to
			// TextAlignmentEnum in the same way.
			textAlignmentGroup.OnItemWasClicked += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.TextAlignment = (TextAlignmentEnum) id;
			};

			backgroundColorComboBox.Items.OnItemWasClicked += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BackgroundColor = (ColorTypeEnum) id;
			};

			backgroundOpacityComboBox.Items.OnItemWasClicked += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BackgroundOpacity = (OpacityTypeEnum) id;
			};

			borderColorComboBox.Items.OnItemWasClicked += id => {
				if (ModelInternal == null || id == -1) {
					return;
				}

				ModelInternal.BorderColor = (ColorTypeEnum) id;
			};

			// Border weight mirrors text size: absolute values are truncated to int, and step
			// changes go through ChangeBorderWeight.
			borderWeightInput.OnValueWasChandged += value => {
				if (ModelInternal == null) {
					return;
				}

				ModelInternal.BorderWeight = (int) value;
			};

			borderWeightInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) {
					return;
				}

				ModelInternal.ChangeBorderWeight(modifier);
			};

			borderLineTypeComboBox.Items.OnItemWasClicked += id => {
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
			// Nothing updates while the holder is hidden, so a panel shown later needs another
			// Refresh to catch up.
			if (!iGUIHelper.IsVisible(holder)) {
				return;
			}

			// With no model, every control falls back to item or value 0, including the alignment
			// group.
			textColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.TextColor : 0;
			textSizeInput.ValueSilent = ModelInternal != null ? ModelInternal.TextSize : 0;
			textAlignmentGroup.SelectedItem = ModelInternal != null ? (int) ModelInternal.TextAlignment : 0;
			backgroundColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BackgroundColor : 0;
			backgroundOpacityComboBox.Items.SelectedItem =
				ModelInternal != null ? (int) ModelInternal.BackgroundOpacity : 0;
			borderColorComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BorderColor : 0;
			borderWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.BorderWeight : 0;
			borderLineTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int) ModelInternal.BorderLineType : 0;
			// Background colour locks when opacity is the enum's zero value, and border weight and
			// colour lock when line type is zero. Both also lock when there is no model; the text
			// controls are never locked here.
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
		/// Opening the text colour list makes the other text controls passive and enables the
		/// background and border blockers; passing false undoes all of it.
		/// </summary>
		private void BlockElementsExeptTextColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			textTopBorder.Passive = isBlocked;
			textSizeLabel.Passive = isBlocked;
			textSizeInput.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;
			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptTextSizeInput(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			textTopBorder.Passive = isBlocked;
			textColorLabel.Passive = isBlocked;
			textColorComboBox.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;
			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Each background and border handler follows the same pattern. The open control and its
		/// label stay active, the other controls in its section go passive, and the other two
		/// sections are covered by their blockers.
		/// </summary>
		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			backgroundTopBorder.Passive = isBlocked;
			backgroundOpacityComboBox.Passive = isBlocked;
			backgroundOpacityLabel.Passive = isBlocked;
			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			backgroundTopBorder.Passive = isBlocked;
			backgroundColorComboBox.Passive = isBlocked;
			backgroundColorLabel.Passive = isBlocked;
			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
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
			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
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
			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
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
			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}
	}
}
