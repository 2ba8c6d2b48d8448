/*
 * Import version of the shared transfer-settings screen. It gives the base class its buttons, log
 * name, screen enum and Import operation, and contains an ImportSettingsProjectPicker. Start
 * registers the picker for input, mirrors projectsInteractable onto it, and sends both picker
 * events to HandleProjectsSelectionChanged.
 */
using UnityEngine;
using UnityEngine.UI;

using amazon.lib;
using static IglooIntegration.IglooInputHelper;
using input2;
using aux;
using application.logic;
using IglooIntegration;

namespace settings.transfer.import
{
	public class ImportSettingsScreen : settings.transfer.BaseTransferSettingsScreen
	{
		#region Components
		[Header("Components")]
		[SerializeField] private Button closeBtn;
		[SerializeField] private Button importBtn;
		[SerializeField] private ImportSettingsProjectPicker projectsPicker;
		#endregion

		protected override Button CloseButton => closeBtn;
		protected override Button ActionButton => importBtn;
		protected override string LogName => "ImportSettingsScreen";

		private ImportSettingsScreen()
		{
			thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
			thisOperation = TransferOperation.Import;
		}

		protected override void Awake()
		{
			base.Awake();
			forceHideOnStart = false;
		}

		protected override void Start()
		{
			base.Start();

			childInputConsumers.Register(projectsPicker);
			context.OUT.projectsInteractable.SetHandlerAndCall((value) =>{
				projectsPicker.canvasGroup.interactable = value;
			});

			projectsPicker.OnLoaded += HandleProjectsSelectionChanged;
			projectsPicker.OnProjectsSelected += HandleProjectsSelectionChanged;

			LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}

		public override void Enter()
		{
			base.Enter();
			// The options go in before the list load, because the picker's load handlers write the
			// target and source projects into them.
			projectsPicker.CurrentOptions = options;
			projectsPicker.LoadProjectList();
			context.IN.areProjectsSelected.Value = false;
		}

		/// <summary>
		/// Cancelling the rights load drops the source project in both the options and the
		/// combobox.
		/// </summary>
		protected override void HandleUserCanceledLoadingRights()
		{
			options.SetSourceProject(null);
			projectsPicker.DeselectProject();
			context.IN.areProjectsSelected.Value = false;
		}

		protected override void Clear()
		{
			base.Clear();
			projectsPicker.Clear();
			context.IN.areProjectsSelected.Value = false;
		}
	}
}
