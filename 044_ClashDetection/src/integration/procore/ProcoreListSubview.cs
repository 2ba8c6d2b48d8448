/*
 * Shows the Procore entry in the integrations list in one of two panels, chosen by the runtime
 * flag for an active integration. The disconnected panel has a connect button and a description.
 * The connected panel shows the organization, the project, the enabled modules, and edit and
 * disconnect buttons. Init wires the buttons and refreshes whenever the attach or detach
 * permissions change. Disconnecting goes through a warning chosen by the active modules, then a
 * confirmation, a loading state, and the detach request. A result that fails leaves the error
 * block showing.
 */
using amazon.lib;
using application.logic;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore
{
    [System.Serializable]
    public class ProcoreListSubview : IIntegrationListScreenSubview
    {
        [SerializeField] private RectTransform _container;
        public RectTransform container => _container;

        [Header("Disabled")]
        [SerializeField] private GameObject disabledContainer;
        [SerializeField] private Button connectButton;
        [SerializeField] private ZText descriptionLabel;

        [Header("Enabled")]
        [SerializeField] private GameObject enabledContainer;
        [SerializeField] private Button editButton;
        [SerializeField] private Button disconnectButton;
        [SerializeField] private Button retryDisconnectButton;
        [SerializeField] private ZText organizationTitleLabel;
        [SerializeField] private ZText projectTitleLabel;
        [SerializeField] private ZText enabledModulesLabel;
        [SerializeField] private GameObject buttonsBlock;
        [SerializeField] private GameObject errorBlock;
        [SerializeField] private GameObject loadingBlock;
        [SerializeField] private ZText errorLabel;
        [SerializeField] private ui5.RawImageAnimation loadingAnim;

        public bool IsIntegrationActive
        {
            get => RuntimeProperties.Instance.IsProcoreIntegrationActive.Value;
        }
        public string IntegrationSortingLabel
        {
            get => ProcoreHelper.GetCde().nn.ProviderReadable();
        }


        public void Init()
        {
            // Either permission change triggers a full Refresh. The new value is ignored because
            // Refresh reads both properties again.
            RuntimeProperties.Instance.CanAttachProjectToProcore.OnChanged += (can) => Refresh();
            RuntimeProperties.Instance.CanDetachProjectFromProcore.OnChanged += (can) => Refresh();

            connectButton.onClick.AddListener(OnConnectBtnClick);
            editButton.onClick.AddListener(OnConnectBtnClick);
            disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
            retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);
        }

        public void Refresh()
        {
            // Exactly one of the two panels is active at a time.
            disabledContainer.SetActive(!IsIntegrationActive);
            enabledContainer.SetActive(IsIntegrationActive);

            if (IsIntegrationActive)
            {
                // Each refresh of the connected panel resets it to the button state, which
                // replaces any loading or error block left over from an earlier disconnect.
                SetDisconnectable();

                UIHelperShared.SetPassive(disconnectButton, !RuntimeProperties.Instance.CanDetachProjectFromProcore.Value);
                // Edit is active only when both detaching and attaching are allowed. For example,
                // if detach is allowed but attach is not, disconnect stays usable and edit becomes
                // passive.
                UIHelperShared.SetPassive(editButton, !RuntimeProperties.Instance.CanDetachProjectFromProcore.Value || !RuntimeProperties.Instance.CanAttachProjectToProcore.Value);

                organizationTitleLabel.text = ProcoreHelper.ProcoreOrganizationTitle;
                projectTitleLabel.text = ProcoreHelper.ProcoreProjectTitle;
                enabledModulesLabel.text = GetEnabledModulesText();
            }
            else
            {
                UIHelperShared.SetPassive(connectButton, !RuntimeProperties.Instance.CanAttachProjectToProcore.Value);
                descriptionLabel.text = UserText.ProcoreDescription;
            }
        }

        // Internal
        private string GetEnabledModulesText()
        {
            // When both modules are active they are listed RFI first, then CDE. When neither is
            // active the text is the None label.
            if (ProcoreHelper.IsCDEIntegrationActive && ProcoreHelper.IsRFIIntegrationActive)
                return $"{UserText.ProcoreRFIModule}, {UserText.ProcoreCDEModule}";

            if (ProcoreHelper.IsCDEIntegrationActive)
                return UserText.ProcoreCDEModule;

            if (ProcoreHelper.IsRFIIntegrationActive)
                return UserText.ProcoreRFIModule;

            return UserText.None;
        }

        private void OnConnectBtnClick()
        {
            Singleton<ProcoreIntegrationScreen>.Instance.Show();
        }

        private void OnDisconnectBtnClick()
        {
            string warning = null;
            // The warning matches the modules that will be switched off. When neither module is
            // active, warning stays null and no confirmation appears.
            if (ProcoreHelper.IsCDEIntegrationActive && ProcoreHelper.IsRFIIntegrationActive)
                warning = UserText.DisableProcoreIntegrationFullyWarning;
            else if (ProcoreHelper.IsCDEIntegrationActive)
                warning = UserText.DisableProcoreCDEOnlyWarning;
            else if (ProcoreHelper.IsRFIIntegrationActive)
                warning = UserText.DisableProcoreRFIOnlyWarning;

            if (warning != null)
                SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(warning, UserText.Disconnect, UserText.Cancel, OnDisconnectConfirmAttemptDone);
        }

        private void OnDisconnectConfirmAttemptDone(bool isConfirmed)
        {
            if (isConfirmed)
            {
                // The loading block is shown before the request, so the buttons stay hidden until
                // the result arrives.
                SetDisconnecting();
                ProcoreHelper.RequestDetachProject(OnDetachProjectRequestDone);
            }
        }

        private void OnDetachProjectRequestDone(ResultInfo info)
        {
            if (info.IsOk)
            {
                // Refresh reads the integration flag again. If it has gone off, the disconnected
                // panel appears. If it is still on, SetDisconnectable brings the buttons back.
                Refresh();
                return;
            }

            // The error text is built from the failed result together with the current CDE. The
            // retry button sits outside buttonsBlock's reach here and calls the same disconnect
            // handler, which asks for confirmation again.
            errorLabel.text = CdeHelper.GetDisconnectErrorText(info, ProcoreHelper.GetCde());
            SetError();
        }

        /// <summary>
        /// SetDisconnectable, SetDisconnecting and SetError each activate exactly one of the
        /// buttons, loading and error blocks. The loading animation plays only in the disconnecting
        /// state.
        /// </summary>
        private void SetDisconnectable()
        {
            buttonsBlock.SetActive(true);
            loadingBlock.SetActive(false);
            errorBlock.SetActive(false);
            loadingAnim.Stop();
        }

        private void SetDisconnecting()
        {
            buttonsBlock.SetActive(false);
            loadingBlock.SetActive(true);
            errorBlock.SetActive(false);
            loadingAnim.Play();
        }

        private void SetError()
        {
            buttonsBlock.SetActive(false);
            loadingBlock.SetActive(false);
            errorBlock.SetActive(true);
            loadingAnim.Stop();
        }
    }
}
