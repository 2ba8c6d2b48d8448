/*
 * Binds callout style controls (text, background, border line and end arrowhead) to an
 * ICalloutInspectorModel in both directions. Awake wires each control's event to a model setter or
 * Change method. Each handler skips the write while no model is attached and drops item ids of -1.
 * The model's OnModelWasChanged event drives Refresh, which copies model values back into the
 * controls, or zeros when there is no model. While a combo box is expanded or a slider is
 * unfolded, its BlockElementsExept handler makes nearby controls passive, enables three of the
 * four section blockers and locks scrolling. Show sets the scroll margins before sizing, because
 * the size reads the bottom margin.
 */
using System;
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
    public class CalloutInspector : BaseInspector
    {
        #region Fields
        
        /// <summary>
        /// Backing field for the current model; it is assigned only through ModelInternal, so the
        /// OnModelWasChanged subscription always follows it.
        /// </summary>
        private ICalloutInspectorModel _model;

        /// <summary>
        /// After RefreshSize changes the container height, each of these gets HandleParentResized;
        /// a null array is skipped.
        /// </summary>
        [SerializeField] private ComboBoxReparenter[] boxReparenters;
        [SerializeField] private UnfoldingSliderReparenter[] sliderReparenters;
        /// <summary>
        /// The height of this element is capped by RefreshSize; its baseRect height is the uncapped
        /// size it is compared against.
        /// </summary>
        [SerializeField] private iGUIContainer container;
        /// <summary>
        /// Its margins are set by RefreshOffset, and RefreshSize adds its bottom margin to
        /// nativeHeight.
        /// </summary>
        [SerializeField] private iGUIContainer scrollContainer;
        /// <summary>
        /// Every BlockElementsExept handler locks this scroll view while a list or slider is open
        /// and unlocks it on close.
        /// </summary>
        [SerializeField] private ui.iGUIScrollViewExtented scrollView;

        //first section
        [SerializeField] private ui.common.ComboBox textColorComboBox;
        /// <summary>
        /// Values from this slider reach TextSize truncated to int.
        /// </summary>
        [SerializeField] private FloatInputWithSlider textSizeInput;
        [SerializeField] private RadioGroup textAlignmentGroup;
        //second section
        [SerializeField] private ui.common.ComboBox backgroundColorComboBox;
        [SerializeField] private ui.common.ComboBox backgroundOpacityComboBox;
        //third section
        [SerializeField] private Element lineBorderLabel;
        /// <summary>
        /// Its state is set from HasCalloutBorder in RefreshArrowHead, and shows off when there is
        /// no model.
        /// </summary>
        [SerializeField] private ComplexToggle lineBorderToggle;
        [SerializeField] private ui.common.ComboBox lineColorComboBox;
        [SerializeField] private ui.text.FloatInputWithSlider lineWeightInput;
        [SerializeField] private ui.common.ComboBox lineTypeComboBox;
        //fourth section
        [SerializeField] private ui.common.ComboBox endArrowheadTypeComboBox;
        /// <summary>
        /// Shows its value through the PercentFormatter assigned in Awake.
        /// </summary>
        [SerializeField] private FloatInputWithSlider arrowheadSizeInput;
        //labels
        [SerializeField] private Element textTopBorder;
        [SerializeField] private Element textColorLabel;
        [SerializeField] private Element textSizeLabel;
        [SerializeField] private Element textAlignmentLabel;

        [SerializeField] private Element backgroundTopBorder;
        [SerializeField] private Element backgroundColorLabel;
        [SerializeField] private Element backgroundOpacityLabel;

        [SerializeField] private Element lineTopBorder;
        [SerializeField] private Element lineColorLabel;
        [SerializeField] private Element lineWeightLabel;
        [SerializeField] private Element lineTypeLabel;

        [SerializeField] private Element arrowheadTopBorder;
        [SerializeField] private Element arrowheadSizeLabel;
        [SerializeField] private Element endArrowheadTypeLabel;

        /// <summary>
        /// Overlays switched on by the block handlers; each handler enables three of them and
        /// leaves one off.
        /// </summary>
        [SerializeField] private Element section1Blocker;
        [SerializeField] private Element section2Blocker;
        [SerializeField] private Element section3Blocker;
        [SerializeField] private Element section4Blocker;

        /// <summary>
        /// Height cap before the scroll container's bottom margin is added: 702 + 48 gives 750 for
        /// a regular inspector, and 702 + 0 for a dummy one.
        /// </summary>
        [SerializeField] private float nativeHeight = 702f;

        #endregion

        #region Properties

        /// <summary>
        /// The as cast turns a model of any other type into null, which detaches the current model.
        /// </summary>
        public override IInspectorModel Model { get => _model; set => ModelInternal = value as ICalloutInspectorModel; }

        private ICalloutInspectorModel ModelInternal
        {
            get => _model;
            set
            {
                // Reassigning the same model returns here, so Refresh is never subscribed twice.
                if (_model == value)
                    return;

                // The old model is unsubscribed first, so its later changes no longer refresh this
                // panel.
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
        /// Returns the items element of each of the six combo boxes; the alignment radio group and
        /// the sliders are not included.
        /// </summary>
        public override List<iGUIElement> GetComboboxes()
        {
            return new List<ComboBox>
            {
                textColorComboBox, 
                backgroundColorComboBox, backgroundOpacityComboBox,
                lineColorComboBox, lineTypeComboBox,
                endArrowheadTypeComboBox
            }.ConvertAll(c => c.Items.GetComponent<iGUIElement>());
        }

        #region UnityCallbacks

        protected override void Awake()
        {
            base.Awake();

            // Each blocker gets an empty click handler, so clicks on an enabled blocker run no
            // action.
            section1Blocker.clickCallback += delegate { };
            section2Blocker.clickCallback += delegate { };
            section3Blocker.clickCallback += delegate { };
            section4Blocker.clickCallback += delegate { };

            // Each combo box or slider passes its bool argument to the matching block handler as
            // isBlocked.
            textColorComboBox.OnExpandedChanged += BlockElementsExeptTextColor;
            textSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptTextSizeInput;
            backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
            backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;

            // A text color reaches the model on OnItemWasClicked of the item list; an id of -1 is
            // treated as no item.
            textColorComboBox.Items.OnItemWasClicked += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                // The item id is cast straight to the enum, so the list ids must equal
                // ColorTypeEnum values.
                ModelInternal.TextColor = (ColorTypeEnum)id;
            };
            textSizeInput.OnValueWasChandged += delegate(float value)
            {
                if (ModelInternal == null)
                    return;

                // The (int) cast truncates toward zero, so a slider value of 12.7 stores 12.
                ModelInternal.TextSize = (int)value;
            };
            textSizeInput.OnValueModifierWasChandged += delegate(float modifier)
            {
                if (ModelInternal == null)
                    return;

                // The modifier path hands a relative change to ChangeTextSize instead of setting
                // an absolute size.
                ModelInternal.ChangeTextSize(modifier);
            };
            textAlignmentGroup.OnItemWasClicked += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                // Radio ids map directly onto TextAlignmentEnum values.
                ModelInternal.TextAlignment = (TextAlignmentEnum)id;
            };
            backgroundColorComboBox.Items.OnItemWasClicked += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                ModelInternal.BackgroundColor = (ColorTypeEnum)id;
            };
            backgroundOpacityComboBox.Items.OnItemWasClicked += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                ModelInternal.BackgroundOpacity = (OpacityTypeEnum)id;
            };

            // The line and arrowhead controls use the same expand and unfold wiring as the text
            // and background controls above.
            lineColorComboBox.OnExpandedChanged += BlockElementsExeptLineColor;
            lineWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptLineWeight;
            lineTypeComboBox.OnExpandedChanged += BlockElementsExeptLineType;
            endArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptEndArrowheadType;
            arrowheadSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptArrowheadSize;

            lineBorderToggle.clickCallback += delegate (ComplexToggle e)
            {
                if (ModelInternal == null)
                    return;

                ModelInternal.HasCalloutBorder = !lineBorderToggle.On;
            };
            lineColorComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                // The id is cast to ColorTypeEnum as-is, so list ids must match the enum.
                ModelInternal.LineColor = (ColorTypeEnum)id;
            };
            lineWeightInput.OnValueWasChandged += delegate(float value)
            {
                if (ModelInternal == null)
                    return;

                // Truncated like the text size: 3.9 becomes 3.
                ModelInternal.LineWeight = (int)value;
            };
            lineWeightInput.OnValueModifierWasChandged += delegate(float modifier)
            {
                if (ModelInternal == null)
                    return;

                ModelInternal.ChangeLineWeight(modifier);
            };
            lineTypeComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                // List ids must match LineTypeEnum values.
                ModelInternal.LineType = (LineTypeEnum)id;
            };
            endArrowheadTypeComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
            {
                if (ModelInternal == null || id == -1)
                    return;

                // List ids must match ArrowheadTypeEnum values.
                ModelInternal.EndArrowheadType = (ArrowheadTypeEnum)id;
            };
            arrowheadSizeInput.OnValueWasChandged += delegate(float value)
            {
                if (ModelInternal == null)
                    return;

                // Truncated to int here, while RefreshArrowHead rounds the model value up for
                // display.
                ModelInternal.ArrowheadSize = (int)value;
            };
            arrowheadSizeInput.OnValueModifierWasChandged += delegate(float modifier)
            {
                if (ModelInternal == null)
                    return;

                // Relative changes go through ChangeArrowheadSize.
                ModelInternal.ChangeArrowheadSize(modifier);
            };

            // The arrowhead size is displayed as a percentage.
            arrowheadSizeInput.FormatProvider = new PercentFormatter();

            // The container height is recomputed whenever a ResolutionChange event is published.
            Events.Subscribe<ResolutionChange>(e => RefreshSize());
        }

        protected virtual void Start()
        {
            // First fill of the controls after Awake has wired them; Refresh still returns early
            // if the holder is hidden.
            Refresh();
        }

        #endregion

        protected override void Refresh()
        {
            // Nothing is updated while the holder is not visible; the next Refresh after it
            // becomes visible writes the current values.
            if (!holder.IsVisible())
                return;
            
            RefreshText();
            RefreshArrowHead();
        }

        public override void Show(IInspectorModel model, bool dummyInspector)
        {
            base.Show(model, dummyInspector);

            // This must run before RefreshSize, because that method reads
            // scrollContainer.margin.bottom.
            RefreshOffset(dummyInspector);
            RefreshSize();
        }

        private void RefreshOffset(bool isDummyInspector)
        {
            // The bottom margin is 48 for a regular inspector and 0 for a dummy one; the top
            // margin is 48 in both cases.
            int offsetCoeficentUPDOWN = isDummyInspector ? 0 : 48;
            // RectOffset takes left, right, top and bottom in that order.
            RectOffset layoutMargin = new RectOffset(0,0, 48, offsetCoeficentUPDOWN);
            scrollContainer.setMargin(layoutMargin);
        }

        private void RefreshSize()
        {
            var size = container.baseRect.height;
            var height = nativeHeight + scrollContainer.margin.bottom;
            // Takes the smaller value: with a cap of 750, a baseRect of 900 gives 750 and one of
            // 600 stays 600.
            var final = size > height ? height : size;
            // Resizes and notifies the reparenters only when the height changes; Approximately
            // ignores float noise.
            if (!Mathf.Approximately(container.rect.height, final))
            {
                container.setHeight(final);
                if (boxReparenters != null)
                    foreach (var i in boxReparenters)
                        i.HandleParentResized();
                if (sliderReparenters != null)
                    foreach (var i in sliderReparenters)
                        i.HandleParentResized();
            }
        }

        private void RefreshText()
        {
            // Without a model, every text and background control falls back to id or value 0.
            textColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.TextColor : 0;
            textSizeInput.ValueSilent = ModelInternal != null ? ModelInternal.TextSize : 0;
            textAlignmentGroup.SelectedItem = ModelInternal != null ? (int)ModelInternal.TextAlignment : 0;
            backgroundColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BackgroundColor : 0;
            backgroundOpacityComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.BackgroundOpacity : 0;
        }

        private void RefreshArrowHead()
        {
            lineColorComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.LineColor : 0;
            lineWeightInput.ValueSilent = ModelInternal != null ? ModelInternal.LineWeight : 0;
            lineTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.LineType : 0;
            endArrowheadTypeComboBox.Items.SelectedItem = ModelInternal != null ? (int)ModelInternal.EndArrowheadType : 0;
            // The value is rounded up for display, so 2.1 shows as 3.
            arrowheadSizeInput.ValueSilent = ModelInternal != null ? Mathf.CeilToInt(ModelInternal.ArrowheadSize) : 0;
            lineBorderToggle.SetState(ModelInternal != null ? ModelInternal.HasCalloutBorder : false);
        }

        #endregion
        #region Events

        /// <summary>
        /// While the line color list is open, the rest of the line section goes passive and
        /// section1Blocker, section3Blocker and section4Blocker are enabled. Delete goes passive
        /// and scrolling is locked; false reverses each step.
        /// </summary>
        private void BlockElementsExeptLineColor(bool isBlocked)
        {
            lineBorderLabel.Passive = isBlocked;
            lineBorderToggle.container.passive = isBlocked;
            lineTopBorder.Passive = isBlocked;
            lineWeightLabel.Passive = isBlocked;
            lineWeightInput.Passive = isBlocked;
            lineTypeLabel.Passive = isBlocked;
            lineTypeComboBox.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the line weight slider is unfolded, the line color and line type controls and
        /// their labels go passive, with the same blockers as the line color case.
        /// </summary>
        private void BlockElementsExeptLineWeight(bool isBlocked)
        {
            lineTopBorder.Passive = isBlocked;
            lineColorLabel.Passive = isBlocked;
            lineColorComboBox.Passive = isBlocked;
            lineColorComboBox.Passive = isBlocked;
            lineTypeLabel.Passive = isBlocked;
            lineTypeComboBox.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the line type list is open, the line color and line weight controls go passive,
        /// with the same blockers as the other line handlers.
        /// </summary>
        private void BlockElementsExeptLineType(bool isBlocked)
        {
            lineTopBorder.Passive = isBlocked;
            lineColorLabel.Passive = isBlocked;
            lineColorComboBox.Passive = isBlocked;
            lineWeightLabel.Passive = isBlocked;
            lineWeightInput.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the end arrowhead list is open, the arrowhead size controls go passive and
        /// section1Blocker, section2Blocker and section4Blocker are enabled.
        /// </summary>
        private void BlockElementsExeptEndArrowheadType(bool isBlocked)
        {
            arrowheadTopBorder.Passive = isBlocked;
            arrowheadSizeLabel.Passive = isBlocked;
            arrowheadSizeInput.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the arrowhead size slider is unfolded, the end arrowhead type controls go passive,
        /// with the same blockers as the arrowhead type case.
        /// </summary>
        private void BlockElementsExeptArrowheadSize(bool isBlocked)
        {
            arrowheadTopBorder.Passive = isBlocked;
            endArrowheadTypeLabel.Passive = isBlocked;
            endArrowheadTypeComboBox.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the text color list is open, the size and alignment controls go passive and
        /// section1Blocker, section2Blocker and section3Blocker are enabled.
        /// </summary>
        private void BlockElementsExeptTextColor(bool isBlocked)
        {
            textTopBorder.Passive = isBlocked;
            textSizeLabel.Passive = isBlocked;
            textSizeInput.Passive = isBlocked;
            textAlignmentGroup.Passive = isBlocked;
            textAlignmentLabel.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the text size slider is unfolded, the color and alignment controls go passive,
        /// with the same blockers as the text color case.
        /// </summary>
        private void BlockElementsExeptTextSizeInput(bool isBlocked)
        {
            textTopBorder.Passive = isBlocked;
            textColorLabel.Passive = isBlocked;
            textColorComboBox.Passive = isBlocked;
            textAlignmentLabel.Passive = isBlocked;
            textAlignmentGroup.Passive = isBlocked;

            section1Blocker.setEnabled(isBlocked);
            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the background color list is open, the opacity controls go passive and
        /// section2Blocker, section3Blocker and section4Blocker are enabled.
        /// </summary>
        private void BlockElementsExeptBackgroundColor(bool isBlocked)
        {
            backgroundTopBorder.Passive = isBlocked;
            backgroundOpacityComboBox.Passive = isBlocked;
            backgroundOpacityLabel.Passive = isBlocked;

            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        /// <summary>
        /// While the background opacity list is open, the color controls go passive, with the same
        /// blockers as the background color case.
        /// </summary>
        private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
        {
            backgroundTopBorder.Passive = isBlocked;
            backgroundColorComboBox.Passive = isBlocked;
            backgroundColorLabel.Passive = isBlocked;

            section2Blocker.setEnabled(isBlocked);
            section3Blocker.setEnabled(isBlocked);
            section4Blocker.setEnabled(isBlocked);
            
            ToogleDeletePassive(isBlocked);
            scrollView.isLocked = isBlocked;
        }

        #endregion
    }
}
