/*
 * Builds the Asite entry of an integrations list. While the integration is off, the entry offers a
 * connect button. While it is on, the entry shows the region and project titles with a disconnect
 * button. Changes to the runtime properties feed Refresh and the interactable updates.
 * Disconnecting first asks for confirmation, then shows a loading block until the detach request
 * returns. Success re-reads the integration flag, and failure shows an error block whose retry
 * button asks for confirmation again.
 */
using System;
using amazon.lib;
using static amazon.lib.CDE.Asite;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace integration.asite
{
	[Serializable]
	public class AsiteListSubview : IIntegrationListScreenSubview
	{
		[SerializeField]
		private RectTransform _container;

		[SerializeField, Header("Disabled")]
		private GameObject disabledContainer;
		[SerializeField]
		private Button connectButton;
		[SerializeField]
		private ZText descriptionLabel;

		[SerializeField, Header("Enabled")]
		private GameObject enabledContainer;
		[SerializeField]
		private Button disconnectButton;
		[SerializeField]
		private Button retryDisconnectButton;
		[SerializeField]
		private ZText regionTitleLabel;
		[SerializeField]
		private ZText projectTitleLabel;
		[SerializeField]
		private GameObject disconnectButtonBlock;
		[SerializeField]
		private GameObject errorBlock;
		[SerializeField]
		private GameObject loadingBlock;
		[SerializeField]
		private ZText errorLabel;
		[SerializeField]
		private RawImageAnimation loadingAnim;

		/// <summary>
		/// Starts as Default, which matches none of the checks in StateProp_OnChanged, so every
		/// block stays hidden until the first Refresh.
		/// </summary>
		private EventedProperty<State> stateProp = new EventedProperty<State>();
		private RectTransform disconnectBtnHolder;

		public RectTransform container => _container;
		public bool IsIntegrationActive => RuntimeProperties.Instance.IsAsiteIntegrationActive.Value;
		public string IntegrationSortingLabel => "Asite";

		public void Init()
		{
			RuntimeProperties.Instance.IsAsiteIntegrationActive.OnChanged += (bool isActive) => Refresh();
			RuntimeProperties.Instance.CanAttachProjectToAsite.OnChanged += (bool can) => RefreshConnectInteractable();
			RuntimeProperties.Instance.CanDetachProjectFromAsite.OnChanged += (bool can) => RefreshDisconnectInteractable();

			connectButton.onClick.AddListener(OnConnectBtnClick);
			disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
			retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);

			disconnectBtnHolder = disconnectButton.GetComponent<RectTransform>();

			// StateProp_OnChanged is attached only here, so Refresh changes no blocks before Init
			// has run.
			stateProp.SetHandlerAndCall(StateProp_OnChanged);
		}

		public void Refresh()
		{
			stateProp.Value = IsIntegrationActive
				? State.IntegrationEnabled
				: State.IntegrationDisabled;

			RefreshConnectInteractable();
			RefreshDisconnectInteractable();

			regionTitleLabel.text = AsiteHelper.AsiteProjectRegionTitle;
			projectTitleLabel.text = AsiteHelper.AsiteProjectTitle;

			descriptionLabel.text = UserText.AsiteDescription;
		}

		/// <summary>
		/// Opens the same confirmation as a real click, then returns the disconnect button's
		/// RectTransform.
		/// </summary>
		public RectTransform ImitateOnDisconnectClick()
		{
			OnDisconnectBtnClick();
			return disconnectBtnHolder;
		}

		private void RefreshConnectInteractable()
		{
			connectButton.interactable = RuntimeProperties.Instance.CanAttachProjectToAsite.Value;
		}

		private void RefreshDisconnectInteractable()
		{
			disconnectButton.interactable = RuntimeProperties.Instance.CanDetachProjectFromAsite.Value;
		}

		private void OnConnectBtnClick()
		{
			AsiteHelper.TryConnectIntegration();
		}

		private void OnDisconnectBtnClick()
		{
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.Asite_DisconnectProjectConfirm
				, UserText.Disconnect
				, UserText.Cancel
				, OnDisconnectConfirmAttemptDone
			);
		}

		private void OnDisconnectConfirmAttemptDone(bool isConfirmed)
		{
			if (isConfirmed)
			{
				// The state changes before the request is sent, so the loading block shows while
				// the request runs.
				stateProp.Value = State.IntegrationDisableInProgress;
				AsiteHelper.RequestDetachProject(OnDetachProjectRequestDone);
			}
		}

		private void OnDetachProjectRequestDone(ResultInfo info)
		{
			if (info.IsOk)
			{
				// Refresh sets the state from IsAsiteIntegrationActive again, so the disabled view
				// appears only once that flag reads false.
				Refresh();
			}
			else
			{
				errorLabel.text = CdeHelper.GetDisconnectErrorText(info, AsiteHelper.GetCde());
				stateProp.Value = State.IntegrationDisableError;
			}
		}

		private void StateProp_OnChanged(State state)
		{
			disabledContainer.SetActive(state == State.IntegrationDisabled);
			enabledContainer.SetActive(IsEnabledState(state));
			disconnectButtonBlock.SetActive(state == State.IntegrationEnabled);
			errorBlock.SetActive(state == State.IntegrationDisableError);
			loadingBlock.SetActive(state == State.IntegrationDisableInProgress);
			loadingAnim.IsActive = state == State.IntegrationDisableInProgress;
		}

		private bool IsEnabledState(State state)
		{
			// The enabled container stays visible during the disconnect request and after a
			// failure, so the titles remain next to the loading or error block.
			return state == State.IntegrationEnabled
				|| state == State.IntegrationDisableInProgress
				|| state == State.IntegrationDisableError;
		}

		private enum State
		{
			Default,
			IntegrationDisabled,
			IntegrationEnabled,
			IntegrationDisableInProgress,
			IntegrationDisableError
		}
	}
}
