/*
 * Shows the Autodesk BIM 360 entry in the integrations list. When the integration is inactive it
 * shows a connect button that opens the Forge integration screen; when active it shows the hub and
 * project titles with a disconnect button. Disconnecting asks for confirmation and shows a loading
 * block while ForgeHelper detaches the project. It then refreshes, or shows the error with a retry
 * button that repeats the same confirmation. Init must run once before use, to wire the buttons
 * and the three runtime properties, each of which triggers a full Refresh.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using amazon.lib;
using aux;

namespace integration.forge
{
  [Serializable]
  public class ForgeListSubview : IIntegrationListScreenSubview
  {
    [SerializeField] RectTransform _container;
    public RectTransform container => _container;

    [Header("Disabled")]
    [SerializeField] GameObject disabledContainer;
    [SerializeField] Button connectButton;
    [SerializeField] ZText descriptionLabel;

    [Header("Enabled")]
    [SerializeField] GameObject enabledContainer;
    [SerializeField] Button disconnectButton;
    [SerializeField] Button retryDisconnectButton;
    [SerializeField] ZText hubTitleLabel;
    [SerializeField] ZText projectTitleLabel;
    [SerializeField] GameObject buttonsBlock;
    [SerializeField] GameObject errorBlock;
    [SerializeField] GameObject loadingBlock;
    [SerializeField] ZText errorLabel;
    [SerializeField] RawImageAnimation loadingAnim;

    RectTransform disconnectBtnHolder;

    public bool IsIntegrationActive => RuntimeProperties.Instance.IsForgeIntegrationActive.Value;
    public string IntegrationSortingLabel => "Autodesk BIM 360";


    public void Init()
    {
      // These anonymous handlers cannot be unsubscribed later, and a second Init call would add
      // another set, so each change would refresh twice.
      RuntimeProperties.Instance.IsForgeIntegrationActive.OnChanged += delegate (bool isActive)
      {
        Refresh();
      };
      RuntimeProperties.Instance.CanAttachProjectToForge.OnChanged += delegate (bool can)
      {
        Refresh();
      };
      RuntimeProperties.Instance.CanDetachProjectFromForge.OnChanged += delegate (bool can)
      {
        Refresh();
      };

      connectButton.onClick.AddListener(OnConnectBtnClick);
      disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
      retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);

      disconnectBtnHolder = disconnectButton.GetComponent<RectTransform>();
    }

    public void Refresh()
    {
      disabledContainer.SetActive(!IsIntegrationActive);
      enabledContainer.SetActive(IsIntegrationActive);

      if (IsIntegrationActive)
      {
        // Refresh always returns the active view to its buttons state, which clears any error or
        // loading block shown before.
        SetDisconnectable();
        // When the project cannot be detached, the button is made passive instead of hidden.
        UIHelperShared.SetPassive(
          disconnectButton,
          !RuntimeProperties.Instance.CanDetachProjectFromForge.Value
        );
        hubTitleLabel.text = ForgeHelper.ForgeHubTitle;
        projectTitleLabel.text = ForgeHelper.ForgeProjectTitle;
      }
      else
      {
        // The connect button likewise stays visible but passive while attaching is not allowed.
        UIHelperShared.SetPassive(
          connectButton,
          !RuntimeProperties.Instance.CanAttachProjectToForge.Value
        );
        descriptionLabel.text = aux.UserText.ForgeDescription;
      }
    }

    /// <summary>
    /// Starts the same confirmation flow as a click and returns the disconnect button's
    /// RectTransform captured in Init, which is null if Init has not run.
    /// </summary>
    public RectTransform ImitateOnDisconnectClick()
    {
      OnDisconnectBtnClick();
      return disconnectBtnHolder;
    }



    void OnConnectBtnClick()
    {
      aux.Singleton<ForgeIntegrationScreen>.Instance.Show();
    }

    void OnDisconnectBtnClick()
    {
      aux.SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(
        aux.UserText.DisconnectForgeIntegrationWarning,
        aux.UserText.Disconnect,
        aux.UserText.Cancel,
        OnDisconnectConfirmAttemptDone
      );
    }

    void OnDisconnectConfirmAttemptDone(bool isConfirmed)
    {
      // Choosing cancel leaves the view unchanged.
      if (isConfirmed)
      {
        SetDisconnecting();
        ForgeHelper.RequestDetachProject(OnDetachProjectRequestDone);
      }
    }

    void OnDetachProjectRequestDone(ResultInfo info)
    {
      if (info.IsOk)
      {
        Refresh();
      }
      else
      {
        // The error text is built from the failed result and the current CDE, then the error block
        // with the retry button is shown.
        errorLabel.text = CdeHelper.GetDisconnectErrorText(info, ForgeHelper.GetCde());
        SetError();
      }
    }


    void SetDisconnectable()
    {
      buttonsBlock.SetActive(true);
      loadingBlock.SetActive(false);
      errorBlock.SetActive(false);

      loadingAnim.Stop();
    }

    void SetDisconnecting()
    {
      buttonsBlock.SetActive(false);
      loadingBlock.SetActive(true);
      errorBlock.SetActive(false);

      loadingAnim.Play();
    }

    void SetError()
    {
      buttonsBlock.SetActive(false);
      loadingBlock.SetActive(false);
      errorBlock.SetActive(true);

      loadingAnim.Stop();
    }
  }
}
