/*
 * Export variant of the transfer-settings screen that hosts the project picker and wires it to the
 * shared context and options. Start registers the picker for input, ties the context's
 * projectsInteractable flag to the picker's canvas group, and sends both picker events to the same
 * selection handler. Enter hands over context and options before LoadProjectList, which reads
 * both; Clear resets the base screen and then the picker.
 */
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;
using application.logic;

namespace settings.transfer.export
{
    public class ExportSettingsScreen : BaseTransferSettingsScreen
    {
        [Header("Components")]
        [SerializeField] private Button exportBtn;
        [SerializeField] private ExportSettingsProjectPicker projectPicker;

        private ExportSettingsScreen()
        {
            thisScreenEnum = ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN;
            thisOperation = TransferOperation.Export;
        }
        
		protected override Button CloseButton => projectPicker.CloseBtn;
		protected override Button ActionButton => exportBtn;
		protected override string LogName => "ExportSettingsScreen";

		protected override void Start()
        {
            base.Start();

            childInputConsumers.Register(projectPicker);

            // Picker interactability follows the context's projectsInteractable value.
            context.OUT.projectsInteractable.SetHandlerAndCall(value =>
            {
                projectPicker.canvasGroup.interactable = value;
            });

            projectPicker.OnLoaded += HandleProjectsSelectionChanged;
            projectPicker.OnProjectsSelected += HandleProjectsSelectionChanged;

            Input2.Instance.RegisterMainLogic(this);
        }

        public override void Enter()
        {
            base.Enter();

            projectPicker.SetContext(this.context);
            projectPicker.SetOptions(this.options);
            projectPicker.LoadProjectList();
        }

		protected override void HandleUserCanceledLoadingRights()
		{
            // Clears the targets in the options and in the picker's list, which also resets the
            // context flag and raises a picker event.
            this.options.SetTargetProjects(null);
            projectPicker.DeselectProjects();
		}

		protected override void Clear()
		{
            base.Clear();
            projectPicker.Clear();
		}
	}
}
