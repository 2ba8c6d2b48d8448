/*
 * Runs a settings-transfer screen that subclasses complete with their own buttons, screen id and
 * operation. Start binds the shared context's output flags to the buttons and options picker, and
 * wires the picker's and request handler's events back into readiness checks and closing. Enter
 * gives both children the same context and a fresh Options, then switches the feature state to
 * this screen. Input goes first to the two children and then to the Return and Escape hotkeys. The
 * same context object lives for the whole screen lifetime and is reused on every entry.
 */
using System.Collections.Generic;
using application.logic;
using aux;
using input2;
using input2.tools;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer
{
    public abstract class BaseTransferSettingsScreen : Screen5, IToggleConsumer
    {
        [Header("Base")]
        [SerializeField]
        private OptionsPicker optionsPicker;
        [SerializeField]
        private TransferRequestHandler transferRequestHandler;

        protected abstract UnityEngine.UI.Button CloseButton { get; }

        protected abstract UnityEngine.UI.Button ActionButton { get; }

        protected ScreensEnum thisScreenEnum;
        protected TransferOperation thisOperation;
        protected ConsumersQueueAll childInputConsumers;
        protected TransferSettingsScreenContext context = new TransferSettingsScreenContext();
        protected Options options;

        protected abstract string LogName { get; }

        private List<TriggerData> triggers;

        protected override void Awake()
        {
            base.Awake();
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            // Each output flag of the context gets a lambda that drives one widget, so children
            // change the UI only by setting context values, never by touching the buttons
            // directly.
            context.OUT.actionButtonVisible.SetHandlerAndCall(value => ActionButton.gameObject.SetActive(value));
            context.OUT.optionsVisible.SetHandlerAndCall(value => optionsPicker.gameObject.SetActive(value));

            context.OUT.optionsInteractable.SetHandlerAndCall(value => optionsPicker.canvasGroup.interactable = value);
            context.OUT.actionButtonInteractable.SetHandlerAndCall(value => ActionButton.interactable = value);
            context.OUT.closeButtonInteractable.SetHandlerAndCall(value => CloseButton.interactable = value);

            CloseButton.onClick.AddListener(Close);
            ActionButton.onClick.AddListener(HandleActionButtonClick);

            optionsPicker.OnSelectionStateChanged += HandleSelectedOptionsChanged;
            optionsPicker.OnUserCanceledLoadingRights += HandleUserCanceledLoadingRights;
            transferRequestHandler.OnRightsChangedDuringOperation += HandleRightsChangeDuringTransfer;
            // A confirmed successful transfer closes the screen the same way the close button
            // does.
            transferRequestHandler.OnSuccessConfirmed += Close;

            // Children are queued in registration order, so the request handler receives input
            // before the options picker.
            childInputConsumers = new ConsumersQueueAll(LogName);
            childInputConsumers.Register(transferRequestHandler);
            childInputConsumers.Register(optionsPicker);

            // Return acts as the action button and Escape as the close button.
            triggers = new List<TriggerData>()
            {
                ActionButton.Generate(new HotKeyConfig(KeyCode.Return)),
                CloseButton.Generate(new HotKeyConfig(KeyCode.Escape))
            };
        }

        /// <summary>
        /// Each entry starts with a new Options in which no option type is checked, so choices from
        /// an earlier visit never carry over; subclasses must set thisScreenEnum and thisOperation
        /// before this runs.
        /// </summary>
        public virtual void Enter()
        {
            options = new Options(defaultCheckValue: false);
            
            optionsPicker.SetContext(context);
            optionsPicker.SetOptions(options, thisOperation);
            optionsPicker.FireRepaintRequest();

            transferRequestHandler.SetContext(context);

            IsMinimized = false;
            // Close later reverts this state through the same controller.
            FeaturesController.Instance.CurrentState = thisScreenEnum;
        }

        public void Exit()
        {
            Clear();
            IsMinimized = true;
        }

        protected virtual void Clear()
        {
            optionsPicker.Clear();
            transferRequestHandler.Clear();
        }

        /// <summary>
        /// Projects count as selected only with a source and at least one target; for example, a
        /// source with zero targets sets the flag to false and refreshes the picker instead of
        /// loading rights.
        /// </summary>
        protected void HandleProjectsSelectionChanged()
        {
            bool isReady = options.sourceProject != null && options.targetProjects.Count > 0;
            context.IN.areProjectsSelected.Value = isReady;

            if (isReady)
                optionsPicker.LoadRights();
            else
                optionsPicker.Refresh();

            // Readiness is recomputed on both branches, so it also drops back to false when the
            // selection becomes incomplete.
            RefreshIsReadyForTransfer();
        }

        private void HandleActionButtonClick()
        {
            transferRequestHandler.RequestTransfer(options);
        }

        private void HandleSelectedOptionsChanged()
        {
            RefreshIsReadyForTransfer();
        }

        protected void RefreshIsReadyForTransfer()
        {
            context.IN.isReadyForTransfer.Value = optionsPicker.IsReadyForTransfer();
        }

        private void HandleRightsChangeDuringTransfer()
        {
            // Rights that changed mid-transfer are taken from the handler's latest responses and
            // applied to the picker.
            optionsPicker.ApplyRightsData(transferRequestHandler.Responces);
        }

        /// <summary>
        /// Overridden with an empty body, so the base implementation does not run for this screen.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        protected void Close()
        {
            FeaturesController.Instance.RevertState();
        }

        protected abstract void HandleUserCanceledLoadingRights();

        public void Consume(IReusableData inputData)
        {
            // The child queue exists only after Start, so input arriving earlier skips the
            // children.
            childInputConsumers?.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            childInputConsumers?.Fill(log);

            UIHelperShared.Fill(log, triggers);
        }

        /// <summary>
        /// The screen's visibility serves as its active flag.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;
    }
}
