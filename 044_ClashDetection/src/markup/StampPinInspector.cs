/*
 * Edits a stamp pin's model: its colour, its size and whether its shape is visible. ModelInternal
 * moves the Refresh subscription to the model's OnModelWasChanged event whenever the model
 * changes. Refresh writes the model's colour and visibility into the combobox and toggle. The
 * combobox, slider and hide toggle write back to the model. Opening the colour combobox makes the
 * size controls passive, and unfolding the size slider makes the colour controls passive, so only
 * one of the two edits is active at a time. Awake assigns holder and wires all callbacks, so it
 * must run before Show or IsVisible.
 */
using input2;
using ui.common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Components;
using vim;

namespace markup
{
    /// <summary>
    /// Unity adds an Area when this component is added, so GetComponent&lt;Area&gt;() in Awake
    /// finds one.
    /// </summary>
    [RequireComponent(typeof(Area))]
    public class StampPinInspector : MonoBehaviour, IInspector, IToggleConsumer
    {
        #region Buttons
        [SerializeField] protected Element close;
        #endregion

        [SerializeField] private ComboBox colorCombobox;
        [SerializeField] private UnfoldingSlider sizeInput;
        [SerializeField] private ToggleButton toggleHide; 

        protected Area holder;
        private List<TriggerData> triggers;

        private StampInspectorModel _model;

        /// <summary>
        /// Visibility is the enabled state of holder, which is set only in Awake.
        /// </summary>
        public virtual bool IsVisible { get => holder.enabled; set => holder.setEnabled(value); }
        /// <summary>
        /// Any model that is not a StampInspectorModel is stored as null.
        /// </summary>
        public IInspectorModel Model { get => _model; set => ModelInternal = value as StampInspectorModel; }
        public event Action OnWantsToBeClosed = () => { };
        public event Action OnDelete = () => { };

        protected void Awake()
        {
            holder = GetComponent<Area>();
            // Enabling the area pulls the current model state into the controls.
            holder.enableCallback += e => Refresh();
            close.clickCallback += () => FireOnWantsToBeClosed();

            borderSectionBlocker.clickCallback += () => { };
            // Expanding the combobox passes true and makes every control except colour passive;
            // collapsing it passes false and makes them active again.
            colorCombobox.OnExpandedChanged += BlockElementsExeptColor;
            sizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptSize;
            // An id of -1 is ignored. Any other id is cast straight to ColorTypeEnum, so id 2 sets
            // the model colour to (ColorTypeEnum)2.
            colorCombobox.Items.OnSelectedItemWasChanged += (long id) => { if (ModelInternal == null || id == -1) return;
                ModelInternal.Color = (ColorTypeEnum)id; };
            sizeInput.OnValueModifierWasChandged += (float modifier) => { if (ModelInternal == null) return;
                ModelInternal.ChangeSize(modifier); };

            toggleHide.clickCallback += ToggleHide_clickCallback;
            InitHotkeys();
        }

        #region Inspector for Pins Hotkeys

        /// <summary>
        /// Hotkeys count only while the panel is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;

        void IConsumer.Consume(IReusableData inputData) =>
          Strategy.Consume(inputData, triggers);

        void IConsumer.Fill(Input2Log log)
        {
            // The label heads this consumer's entry in the input log, followed by its triggers.
            log.Add("Stamp pin inspector");
            UIHelperShared.Fill(log, triggers);
        }

        private void InitHotkeys()
        {
            // Single trigger: Escape, generated from the close element.
            triggers = new List<TriggerData>
      {
        close.Generate(
          new HotKeyConfig(KeyCode.Escape))
      };
        }

        #endregion

        /// <summary>
        /// Show: a null model hides the panel. Refresh is called directly only when the panel was
        /// visible and stays visible. A change from hidden to shown relies on the holder's enable
        /// callback set up in Awake.
        /// </summary>
        public virtual void Show(IInspectorModel model, bool dummy)
        {
            Model = model;

            var prevVisibility = IsVisible;
            IsVisible = Model != null;
            if (prevVisibility == IsVisible && IsVisible)
                Refresh();
        }
        public void ForceRefresh()
        {
            Refresh();
        }
        #region Close button


        private void FireOnWantsToBeClosed()
        {
            OnWantsToBeClosed();
        }

        private void FireOnDelete()
        {
            OnDelete();
        }
        #endregion

        private void ToggleHide_clickCallback()
        {
            ModelInternal?.ChangeVisibility();
        }

        private StampInspectorModel ModelInternal
        {
            get => _model;
            set
            {
                // The same model is ignored so Refresh is not subscribed twice.
                if (_model == value) return;
                // Detaching first stops a replaced model from still refreshing this panel.
                if (_model != null) _model.OnModelWasChanged -= Refresh;
                _model = value;
                if (_model != null) _model.OnModelWasChanged += Refresh;
            }
        }

        #region Comboboxes expanding

        public List<iGUI.iGUIElement> GetComboboxes()
        {
            // colorCombobox is the only combobox, so the list has one entry: its Items element.
            var comboboxes= new List<ComboBox>()
      {colorCombobox};
            return comboboxes.ConvertAll(c=> c.Items.GetComponent<iGUI.iGUIElement>());
        }
        #endregion

        #region Main methods

        protected virtual void Start()
        {
            Refresh();
        }

        protected void Refresh()
        {
            // Skipped while hidden; the next enable refreshes instead.
            if (!iGUIHelper.IsVisible(holder))
                return;

            // The colour enum value is used as the combobox item index, so a missing model selects
            // index 0.
            colorCombobox.Items.SelectedItem = (int)(ModelInternal?.Color ?? 0);
            // State 1 means the shape is shown, 0 means it is hidden.
            toggleHide.CurrentState = ModelInternal.ShapeVisible ? 1 : 0;
        }
        [SerializeField] private Element panelTitle;
        [SerializeField] private Element borderTopBorder;
        [SerializeField] private Element colorLabel;
        [SerializeField] private Element sizeLabel;
        [SerializeField] private Element borderSectionBlocker;
        /// <summary>
        /// Opening colour selection blocks the title, top border, hide toggle, size slider and size
        /// label.
        /// </summary>
        private void BlockElementsExeptColor(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            toggleHide.Passive = isBlocked;

            sizeInput.Passive = isBlocked;
            sizeLabel.Passive = isBlocked;
        }
        /// <summary>
        /// Unfolding the size slider blocks the title, top border, hide toggle, colour combobox and
        /// colour label.
        /// </summary>
        private void BlockElementsExeptSize(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            toggleHide.Passive = isBlocked;

            colorCombobox.Passive = isBlocked;
            colorLabel.Passive = isBlocked;
        }
        #endregion
    }
}
