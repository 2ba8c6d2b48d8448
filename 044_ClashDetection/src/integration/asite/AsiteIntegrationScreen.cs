/*
 * Runs a screen that loads the user's Asite workspaces, lets the user pick one from a dropdown and
 * attaches that workspace, stepping through State as each request starts, fails or succeeds. Every
 * change of visualState goes to VisualState_OnChanged, which shows the panel holders that belong
 * to that state. Enter shows the canvas, records the screen in FeaturesController and starts
 * loading. Exit hides the screen, resets the state and cancels a pending load. Cancel and continue
 * pop every Asite screen state, then raise OnCloseByInternalUserActions. Keyboard input reaches
 * the open project dropdown before the screen's hotkeys.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.CDE.Asite;
using application.logic;
using aux;
using input2;
using loader;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace integration.asite
{
	public class AsiteIntegrationScreen : MonoBehaviour, IConnectAsiteIntegrationScreen, IToggleConsumer
	{
		[SerializeField, Header("Core")]
		private Canvas canvas;

		[SerializeField, Header("Header Bar")]
		private ZText titleLabel;
		[SerializeField]
		private Button cancelBtn;

		[SerializeField, Header("Components")]
		private ProjectSelectComponent projectSelectComponent;
		[SerializeField]
		private ConnectComponent connectComponent;
		[SerializeField]
		private SuccessComponent successComponent;

		/// <summary>
		/// Its handler switches canvas.enabled, and its value is exposed as
		/// IToggleConsumer.IsActive.
		/// </summary>
		private EventedProperty<bool> isVisible = new EventedProperty<bool>();
		private EventedProperty<State> visualState = new EventedProperty<State>(State.Default);
		/// <summary>
		/// Tracks only the pending project load; StartLoadingProjects and Exit cancel and clear it.
		/// </summary>
		private ICancelable currentRequestHandler;
		private List<TriggerData> triggers;

		public event Action OnCloseByInternalUserActions;
		public IGetEventedProperty<bool> IsVisible => isVisible;
		bool IToggleConsumer.IsActive => IsVisible.Value;
		private IToggleConsumer projectDropdownConsumer => projectSelectComponent.projectDropdown;

		private void Awake()
		{
			// Listeners are attached once here; Enter and Exit only change values, so showing the
			// screen again adds no duplicate handlers.
			isVisible.SetHandlerAndCall(IsThisVisible_OnChanged);
			visualState.SetHandlerAndCall(VisualState_OnChanged);

			cancelBtn.onClick.AddListener(Cancel_OnClick);

			projectSelectComponent.projectDropdownToggle.OnClick.AddListener(ToggleProjectDropdown_OnClick);
			projectSelectComponent.projectDropdown.OnExpandedChanged += ProjectDropdown_OnExpandedChanged;
			projectSelectComponent.projectDropdown.OnUserSelectedItem += ProjectDropdown_OnUserSelectedItem;
			projectSelectComponent.retryBtn.onClick.AddListener(RetryLoadingProjects_OnClick);

			connectComponent.connectBtn.onClick.AddListener(Connect_OnClick);
			connectComponent.retryBtn.onClick.AddListener(RetryConnect_OnClick);

			successComponent.continueBtn.onClick.AddListener(Success_OnClick);

			Input2.Instance.RegisterMainLogic(this);

			//init direct trigger pairs

			triggers = new List<TriggerData>
			{
				UIHelperShared.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)),
				UIHelperShared.Generate(connectComponent.connectBtn, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				UIHelperShared.Generate(connectComponent.retryBtn, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				UIHelperShared.Generate(successComponent.continueBtn, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};
		}

		public void Show() => Enter();

		public void Enter()
		{
			isVisible.Value = true;

			// CloseByInternalUserActions later reverts states until this one and the
			// region-selection states are gone.
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.ASITE_INTEGRATION_SCREEN;

			RefreshTitleLabel();
			// Each Enter reloads the project list from scratch instead of reusing the earlier
			// dropdown contents.
			StartLoadingProjects();
		}

		public void Exit()
		{
			isVisible.Value = false;
			visualState.Value = State.Default;

			// Drops the pending project load, if any, so the next Enter or retry tracks only its
			// own request.
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}
		}

		public void Consume(IReusableData inputData)
		{
			// An expanded dropdown gets the input first, and the screen's hotkey triggers are
			// checked afterwards in every case.
			if (projectDropdownConsumer.IsActive)
				projectDropdownConsumer.Consume(inputData);

			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Asite integration screen");
			projectDropdownConsumer.Fill(log);
			UIHelperShared.Fill(log, triggers, true);
		}

		private void StartLoadingProjects()
		{
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}

			visualState.Value = State.LoadingProjectsInProgress;

			// The wrapped AsiteProjectsLoader sends its result to HandleProjectsLoadDone.
			var handler = new CancelableLoaderWrapper<LoadResult<IReadOnlyList<Workspace>>>(new AsiteProjectsLoader());
			currentRequestHandler = handler;
			handler.Load(HandleProjectsLoadDone);
		}

		private void HandleProjectsLoadDone(LoadResult<IReadOnlyList<Workspace>> loadResult)
		{
			ResultInfo result = loadResult.Result;

			if (!result.IsOk)
			{
				visualState.Value = State.ProjectsLoadError;
				projectSelectComponent.errorLabel.text = UserText.Asite_FailedToLoadProjects;
				return;
			}

			// A successful answer with a null or empty workspace list also counts as a load error.
			// Its message is formatted with the user's login and region title.
			if (loadResult.Data == null || loadResult.Data.Count == 0)
			{
				visualState.Value = State.ProjectsLoadError;
				string login = AsiteHelper.UserLogin
					, region = AsiteHelper.UserLoginRegionTitle;
				projectSelectComponent.errorLabel.text = string.Format(UserText.Asite_NoProjectsAvailableInFormat, login, region);
				return;
			}

			visualState.Value = State.ReadyToConnect;

			var projects = new List<AsiteProjectWrapper>();
			if (loadResult.Data != null)
				foreach (Workspace workspace in loadResult.Data)
					projects.Add(new AsiteProjectWrapper(workspace));

			// After the refresh, SelectedItem sets the value label and whether connect can be
			// clicked.
			projectSelectComponent.projectDropdown.Refresh(projects);

			RefreshProjectDropdownValueLabel();
			RefreshConnectInteractable();
		}

		private async void StartConnect()
		{
			// Both connect and retry call this. Connect is interactable only while SelectedItem is
			// non-null. The attach result moves the screen to Success, or to ConnectError with its
			// message.
			visualState.Value = State.ConnectInProgress;

			if ((await AsiteHelper.RequestAttachProjectAsync(projectSelectComponent.projectDropdown.SelectedItem.project)).IsOk)
			{
				visualState.Value = State.Success;
				return;
			}
			else
			{
				visualState.Value = State.ConnectError;
				connectComponent.errorLabel.text = UserText.Asite_FailedToConnectProject;
				return;
			}
		}

		private void RefreshTitleLabel()
		{
			string format = UserText.Asite_ConnectProjectFormat;
			// With a non-empty format and project title, the title is placed into the format.
			// Otherwise the label is cleared.
			if (!string.IsNullOrEmpty(format)
				&& LoadedProject.Instance != null
				&& !string.IsNullOrEmpty(LoadedProject.Instance.Title))
			{
				titleLabel.text = string.Format(format, LoadedProject.Instance.Title);
			}
			else
			{
				titleLabel.text = string.Empty;
			}
		}

		private void RefreshProjectDropdownValueLabel()
		{
			// Falls back to the select-project prompt while nothing is selected.
			projectSelectComponent.projectDropdownValueLabel.text = projectSelectComponent.projectDropdown.SelectedItem?.nameStr ?? UserText.Asite_SelectProject;
		}

		private void RefreshConnectInteractable()
		{
			connectComponent.connectBtn.interactable = projectSelectComponent.projectDropdown.SelectedItem != null;
		}

		private void RefreshProjectDropdownToggle()
		{
			projectSelectComponent.projectDropdownToggle.SetState(projectSelectComponent.projectDropdown.Expanded);
		}

		private void RetryLoadingProjects_OnClick()
		{
			StartLoadingProjects();
		}

		private void ToggleProjectDropdown_OnClick()
		{
			// The toggle only opens the list; clicking it while the list is expanded changes
			// nothing here.
			if (!projectSelectComponent.projectDropdown.Expanded)
				projectSelectComponent.projectDropdown.Expanded = true;
		}

		private void ProjectDropdown_OnExpandedChanged()
		{
			RefreshProjectDropdownToggle();
		}

		private void ProjectDropdown_OnUserSelectedItem(AsiteProjectWrapper project)
		{
			RefreshConnectInteractable();
			RefreshProjectDropdownValueLabel();
		}

		private void Connect_OnClick()
		{
			StartConnect();
		}

		private void RetryConnect_OnClick()
		{
			StartConnect();
		}

		private void Success_OnClick()
		{
			CloseByInternalUserActions();
		}

		private void Cancel_OnClick()
		{
			CloseByInternalUserActions();
		}

		private void IsThisVisible_OnChanged(bool isVisible)
		{
			canvas.enabled = isVisible;
		}

		private void VisualState_OnChanged(State state)
		{
			// Example: in ProjectsLoadError, the outer holder and the error holder are on, and
			// loading, selector, connect and success are hidden. In Default, only the empty outer
			// holder is active.
			projectSelectComponent.holder.SetActive(state != State.Success);
			projectSelectComponent.loadingHolder.SetActive(state == State.LoadingProjectsInProgress);
			projectSelectComponent.loadingAnim.IsActive = state == State.LoadingProjectsInProgress;
			projectSelectComponent.errorHolder.SetActive(state == State.ProjectsLoadError);
			projectSelectComponent.projectSelectHolder.SetActive(state == State.ReadyToConnect);

			// The connect panel stays visible while a request runs and after it fails, so the
			// retry button sits in the same place.
			bool isConnectVisibleState = state == State.ReadyToConnect || state == State.ConnectInProgress || state == State.ConnectError;
			connectComponent.holder.SetActive(isConnectVisibleState);
			connectComponent.connectHolder.SetActive(state == State.ReadyToConnect);
			connectComponent.loadingHolder.SetActive(state == State.ConnectInProgress);
			connectComponent.loadingAnim.IsActive = state == State.ConnectInProgress;
			connectComponent.errorHolder.SetActive(state == State.ConnectError);

			successComponent.holder.SetActive(state == State.Success);
		}

		private void CloseByInternalUserActions()
		{
			FeaturesController controller = Singleton<FeaturesController>.Instance;
			// Example: if the states end with a region-select screen followed by
			// ASITE_INTEGRATION_SCREEN, both are reverted in turn. The loop stops at the first
			// state that is not one of the three Asite screens.
			while (IsAsiteScreenState(controller.CurrentState))
				controller.RevertState(true);

			OnCloseByInternalUserActions?.Invoke();
		}

		private static bool IsAsiteScreenState(ScreensEnum state)
		{
			return state == ScreensEnum.ASITE_INTEGRATION_SCREEN
				|| state == ScreensEnum.SELECT_ASITE_REGION_SCREEN_CONNECT
				|| state == ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN;
		}

		#region Inner types
		[Serializable]
		private class ProjectSelectComponent
		{
			public GameObject holder;

			[Space]
			public GameObject loadingHolder;
			public RawImageAnimation loadingAnim;

			[Space]
			public GameObject errorHolder;
			public ZText errorLabel;
			public Button retryBtn;

			[Space]
			public GameObject projectSelectHolder;
			public ui6.ToggleButton6 projectDropdownToggle;
			public ZText projectDropdownValueLabel;
			public AsiteProjectDropdown projectDropdown;
		}

		[Serializable]
		private class ConnectComponent
		{
			public GameObject holder;

			[Space]
			public GameObject connectHolder;
			public Button connectBtn;

			[Space]
			public GameObject loadingHolder;
			public RawImageAnimation loadingAnim;

			[Space]
			public GameObject errorHolder;
			public ZText errorLabel;
			public Button retryBtn;
		}

		[Serializable]
		private class SuccessComponent
		{
			public GameObject holder;
			public Button continueBtn;
		}

		private enum State
		{
			Default,
			LoadingProjectsInProgress,
			ProjectsLoadError,
			ReadyToConnect,
			ConnectInProgress,
			ConnectError,
			Success
		}
		#endregion Inner types
	}
}
