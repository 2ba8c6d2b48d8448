/*
 * Edits the model of a regular pin and keeps the panel's controls in step with it. The model is
 * reached through ModelInternal, which moves the panel's Refresh subscription to the model's
 * OnModelWasChanged event whenever the model is swapped. Refresh copies the model's shape
 * visibility into the hide toggle when the model changes or the Area is enabled. The hide toggle
 * and the size slider write back to the model. Awake assigns holder and wires every callback, so
 * it must run before Show or IsVisible are used.
 */
using input2;
using UnityEngine;
using ui.common;
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Components;

namespace markup
{
    /// <summary>
    /// Unity adds an Area when this component is added, so GetComponent&lt;Area&gt;() in Awake
    /// always finds one.
    /// </summary>
    [RequireComponent(typeof(Area))]
    public class RegularPinInspector : MonoBehaviour, IInspector, IToggleConsumer
    {
        #region Buttons
        [SerializeField] protected Element close;
        #endregion
        [SerializeField] private ToggleButton toggleHide; 
        [SerializeField] private UnfoldingSlider sizeInput;

        private RegularPinInspectorModel _model;
        protected Area holder;
        /// <summary>
        /// Built in InitHotkeys and matched against input in Consume.
        /// </summary>
        private List<TriggerData> triggers;

        /// <summary>
        /// Visibility is the enabled state of holder, which exists only after Awake has run.
        /// </summary>
        public virtual bool IsVisible { get => holder.enabled; set => holder.setEnabled(value); }
        /// <summary>
        /// A model of any other type is stored as null, because the `as` cast yields null on a type
        /// mismatch.
        /// </summary>
        public IInspectorModel Model { get => _model; set => ModelInternal = value as RegularPinInspectorModel; }
        private RegularPinInspectorModel ModelInternal
        {
            get => _model;
            set
            {
                // Returning on the same model keeps Refresh from being subscribed twice to one
                // model.
                if (_model == value) return;
                // Detaching from the old model stops it from refreshing this panel once it has
                // been replaced.
                if (_model != null) _model.OnModelWasChanged -= Refresh;
                _model = value;
                if (_model != null) _model.OnModelWasChanged += Refresh;
            }
        }

        public event Action OnWantsToBeClosed = () => { };
        public event Action OnDelete = () => { };

        protected void Awake()
        {
            holder = GetComponent<Area>();
            // Enabling the area pulls the current model state into the controls.
            holder.enableCallback += e => Refresh();
            close.clickCallback += () => FireOnWantsToBeClosed();

            borderSectionBlocker.clickCallback += () => { };

            // While the slider is unfolded the other controls become passive, and folding it
            // passes false to make them active again.
            sizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptSize;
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
            log.Add("Regular Pin");
            UIHelperShared.Fill(log, triggers);
        }

        private void InitHotkeys()
        {
            // One trigger, generated from the close element with Escape as its key.
            triggers = new List<TriggerData>
      {
        close.Generate(
          new HotKeyConfig(KeyCode.Escape))
      };
        }

        #endregion

        private void ToggleHide_clickCallback()
        {
            ModelInternal?.ChangeVisibility();
        }
        /// <summary>
        /// Show: a null model hides the panel. Refresh is called directly only when the panel was
        /// visible and stays visible, e.g. switching from one pin to another. On a change from
        /// hidden to shown it relies on the holder's enable callback set up in Awake.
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



        #region Comboboxes expanding

        public List<iGUI.iGUIElement> GetComboboxes()
        {
            var comboboxes= new List<ComboBox>()
      {};
            // The list is empty here, so the result is always an empty list.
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

            // State 1 means the shape is shown, 0 means it is hidden.
            toggleHide.CurrentState = ModelInternal.ShapeVisible ? 1 : 0;
        }

        [SerializeField] private Element panelTitle;
        [SerializeField] private Element borderTopBorder;
        [SerializeField] private Element borderSectionBlocker;
        /// <summary>
        /// Title, top border and hide toggle become passive while the slider is open, leaving the
        /// slider as the only active control.
        /// </summary>
        private void BlockElementsExeptSize(bool isBlocked)
        {
            panelTitle.Passive = isBlocked;
            borderTopBorder.Passive = isBlocked;
            toggleHide.Passive = isBlocked;
        }
        #endregion
    }
}
