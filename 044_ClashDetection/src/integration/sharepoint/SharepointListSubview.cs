/*
 * Shows the SharePoint entry of the integrations list in one of two panels: a connect panel while
 * the integration is inactive and a connected panel otherwise. Init must run first; it wires the
 * buttons and reruns Refresh on any change of the active flag or of the attach and detach
 * permissions. Disconnecting asks for confirmation and then switches the connected panel to
 * loading. On the detach result it either refreshes or shows an error.
 */
using System;
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.UI;
using LSharepointHelper = SharepointHelper;

namespace integration.sharepoint
{
  [Serializable]
  public class SharepointListSubview : IIntegrationListScreenSubview
  {
    [SerializeField] private RectTransform _container;
    [Header("Disabled")]
    [SerializeField] private GameObject disabledContainer;
    [SerializeField] private Button connectButton;
    [SerializeField] private ZText descriptionLabel;
    [Header("Enabled")]
    [SerializeField] private GameObject enabledContainer;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button disconnectButton;
    [SerializeField] private Button retryDisconnectButton;
    [SerializeField] private ZText organizationTitleLabel;
    [SerializeField] private ZText siteTitleLabel;
    [SerializeField] private GameObject buttonsBlock;
    [SerializeField] private GameObject errorBlock;
    [SerializeField] private GameObject loadingBlock;
    [SerializeField] private ZText errorLabel;
    [SerializeField] private ui5.RawImageAnimation loadingAnim;

    /// <summary>
    /// Cached in Init so ImitateOnDisconnectClick can return the disconnect button's RectTransform.
    /// </summary>
    private RectTransform disconnectBtnHolder;

    public RectTransform container => _container;
    /// <summary>
    /// Read on every Refresh, so the visible panel always follows the current runtime value.
    /// </summary>
    public bool IsIntegrationActive => RuntimeProperties.Instance.IsSharepointIntegrationActive.Value;
    public string IntegrationSortingLabel => "Sharepoint";
    private IEnterSharepointURLScreen enterURLScreen => LSharepointHelper.enterUrlScreen;

    public void Init()
    {
      // A change to any of these three flags redraws the whole subview; the new value itself is
      // ignored.
      RuntimeProperties.Instance.IsSharepointIntegrationActive.OnChanged += (isActive) => Refresh();
      RuntimeProperties.Instance.CanAttachProjectToSharepoint.OnChanged += (can) => Refresh();
      RuntimeProperties.Instance.CanDetachProjectFromSharepoint.OnChanged += (can) => Refresh();
      connectButton.onClick.AddListener(OnConnectBtnClick);
      settingsButton.onClick.AddListener(OnSettingsBtnClick);
      disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
      // Retry goes through the same confirmation as the first disconnect attempt.
      retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);
      disconnectBtnHolder = disconnectButton.GetComponent<RectTransform>();
    }

    private void OnSettingsBtnClick()
    {
      LSharepointHelper.connectLibrariesScreen.ShowEdit();
    }

    public void Refresh()
    {
      // Exactly one of the two containers is active at a time.
      disabledContainer.SetActive(!IsIntegrationActive);
      enabledContainer.SetActive(IsIntegrationActive);
      if (IsIntegrationActive)
      {
        // Every refresh of an active integration resets the panel to its buttons, hiding any
        // earlier loading or error block.
        SetDisconnectable();
        UIHelperShared.SetPassive(disconnectButton, !RuntimeProperties.Instance.CanDetachProjectFromSharepoint.Value);
        organizationTitleLabel.text = LSharepointHelper.SharepointOrganizationTitle;
        siteTitleLabel.text = LSharepointHelper.SharepointSiteTitle;
      }
      else
      {
        // Without the needed permission, the Connect or Disconnect button is set passive rather
        // than removed.
        UIHelperShared.SetPassive(connectButton, !RuntimeProperties.Instance.CanAttachProjectToSharepoint.Value);
        descriptionLabel.text = UserText.SharepointDescription;
      }
    }

    public RectTransform ImitateOnDisconnectClick()
    {
      // Runs the same confirmation flow as a real click, then returns the button's RectTransform
      // to the caller.
      OnDisconnectBtnClick();
      return disconnectBtnHolder;
    }

    private void OnConnectBtnClick()
    {
      enterURLScreen.TryConnectProject();
    }
    private void OnDisconnectBtnClick()
    {
      SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.DisconnectSharepointIntegrationWarning, UserText.Disconnect, UserText.Cancel, OnDisconnectConfirmAttemptDone);
    }
    private void OnDisconnectConfirmAttemptDone(bool isConfirmed)
    {
      // Declining the confirmation changes nothing.
      if (isConfirmed)
      {
        SetDisconnecting();
        LSharepointHelper.RequestDetachProject(OnDetachProjectRequestDone);
      }
    }
    private void OnDetachProjectRequestDone(ResultInfo info)
    {
      // On success Refresh picks the panel from the runtime flags. On failure CdeHelper builds the
      // message for the current CDE and the error block replaces the loading block.
      if (info.IsOk)
      {
        Refresh();
      }
      else
      {
        errorLabel.text = CdeHelper.GetDisconnectErrorText(info, LSharepointHelper.GetCde());
        SetError();
      }
    }
    /// <summary>
    /// Each of these three states shows exactly one of the buttons, loading and error blocks, and
    /// runs the loading animation only while disconnecting.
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
