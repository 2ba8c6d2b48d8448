/*
 * Drives the screen where the user types a SharePoint host URL, either to log in or to connect the
 * loaded project. TryLogIn or TryConnectProject sets the mode, the title and an empty input, then
 * Enter shows the canvas and switches the FeaturesController state. Continue validates the URL
 * asynchronously, and on success the URL returned by the validator replaces the typed text. LogIn
 * mode checks for an existing login before opening the login window. ConnectProject mode logs in
 * directly and then opens the library connection screen. The progress footer stays up from sending
 * until a request reports back.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using input2;
using application.logic;
using aux;

namespace integration.sharepoint
{
  public class EnterSharepointURLScreen : MonoBehaviour, IEnterSharepointURLScreen, IToggleConsumer
  {
    /// <summary>
    /// Decides where a validated URL goes. It is set before the screen is shown and read again when
    /// the validation and login callbacks arrive.
    /// </summary>
    private enum Mode
    {
      LogIn = 0,
      ConnectProject
    }

    [Header("Core")]
    [SerializeField] private Canvas canvas;
    [Header("Header")]
    [SerializeField] private ZText titleLabel;
    [SerializeField] private Button cancelBtn;
    [Header("Content")]
    [SerializeField] private InputField urlInput;
    [Header("Footer")]
    [SerializeField] private GameObject continueHolder;
    [SerializeField] private Button continueBtn;
    [SerializeField] private GameObject progressHolder;
    [SerializeField] private ui5.RawImageAnimation progressAnim;

    public event Action OnCancel;

    private List<TriggerData> triggers;
    /// <summary>
    /// Canvas visibility changes only through this property, whose change handler enables or
    /// disables the canvas.
    /// </summary>
    private EventedProperty<bool> isVisible = new EventedProperty<bool>();
    private Mode mode = Mode.LogIn;
    /// <summary>
    /// URL returned by validation; reused by the login calls, the trace messages and the library
    /// screen.
    /// </summary>
    private string formedHostName;
    private IConnectSharepointLibrariesScreen connectLibsScreen => SharepointHelper.connectLibrariesScreen;

    public IGetEventedProperty<bool> IsVisible => isVisible;
    bool IToggleConsumer.IsActive => IsVisible.Value;

    void Awake()
    {
      isVisible.OnChanged += IsThisVisible_OnChanged;
      // Each typed character goes through the validation logic, and the char it returns is what
      // gets inserted.
      urlInput.onValidateInput = Input_OnValidateInput;
      urlInput.onValueChanged.AddListener(Input_OnValueChanged);
      cancelBtn.onClick.AddListener(CancelBtn_OnClick);
      continueBtn.onClick.AddListener(TrySendRequest);

      // Registers with the input system so Consume receives key input. The triggers bind Escape to
      // Cancel and Return to Continue.
      LSingleton<Input2>.Instance.RegisterMainLogic(this);
      triggers = new List<TriggerData> {
        UIHelperShared.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)),
        UIHelperShared.Generate(continueBtn, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
      };
    }

    public void TryLogIn()
    {
      mode = Mode.LogIn;
      string cdeName = SharepointHelper.GetCde().nn.ProviderReadable();
      titleLabel.text = String.Format(UserText.LoginToX, cdeName);
      // Resetting before Enter means every opening starts with an empty input, a disabled Continue
      // button and no progress shown.
      SetDefaultState();

      Enter(ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN);
    }
    public void TryConnectProject()
    {
      mode = Mode.ConnectProject;
      string projectTitle = LoadedProject.Instance?.Title;
      titleLabel.text = String.Format(UserText.ConnectProjectToSharepoint, projectTitle);
      SetDefaultState();

      Enter(ScreensEnum.ENTER_SHAREPOINT_URL_CONNECT);
    }

    public void Enter(ScreensEnum screenEnum)
    {
      isVisible.Value = true;
      Singleton<FeaturesController>.Instance.CurrentState = screenEnum;
    }
    public void Exit()
    {
      isVisible.Value = false;
    }

    private void SetDefaultState()
    {
      SetInProgress(false);
      continueBtn.interactable = false;
      // SetTextWithoutNotify skips Input_OnValueChanged, which is why Continue is disabled
      // explicitly just above.
      urlInput.SetTextWithoutNotify(string.Empty);
      TryFocusInput();
    }

    private void TryFocusInput()
    {
      if (urlInput.gameObject.activeSelf && !urlInput.isFocused)
      {
        urlInput.ActivateInputField();
      }
    }

    private void Input_OnValueChanged(string inputStr)
    {
      // Only emptiness is checked here; the URL format is checked when Continue is pressed.
      continueBtn.interactable = !string.IsNullOrEmpty(inputStr);
    }
    private char Input_OnValidateInput(string text, int charIndex, char addedChar)
    {
      return SharepointURLValidationLogic.ValidateInputCharacter(text, charIndex, addedChar);
    }
    private void TrySendRequest()
    {
      // Validation covers the whole text and reports through HandleUrlValidationDone.
      SharepointURLValidationLogic.RequestFullValidation(urlInput.text, HandleUrlValidationDone);
      SetInProgress(true);
    }
    private void HandleUrlValidationDone(ResultInfo res, string siteUrl)
    {
      // Needs both an OK result and a non-null URL. Otherwise a warning quoting the typed text is
      // traced and the form is unlocked for editing.
      if (res.IsOk && siteUrl != null)
      {
        formedHostName = siteUrl;
        urlInput.SetTextWithoutNotify(formedHostName);

        switch (mode)
        {
          case Mode.LogIn:
            // LogIn mode first asks whether the company at this host is already signed in. Only if
            // it is not does OnLoginChecked open the login window.
            amazon.lib.CDE.SharePoint.Instance.RequestCheckLoggedInCompany(formedHostName, OnLoginChecked);
            break;
          case Mode.ConnectProject:
            IntegrationLoginWindow.Instance.LoginToSharepointWithCustomUrl(formedHostName, OnRequestDone, false);
            break;
        }

        SetInProgress(true);
      }
      else
      {
        Trace.Warning(string.Format(UserText.EnteredValueMustMatchSharepointHostNameFormat, urlInput.text));
        SetInProgress(false);
      }
    }
    private void OnLoginChecked(bool isLoggedIn)
    {
      // Already logged in: the screen stays open with a notice, the form is unlocked, and no login
      // window is opened.
      if (isLoggedIn)
      {
        SetInProgress(false);
        Trace.Information(string.Format(UserText.AlreadyLoggedInWithHostNameFormat, formedHostName));
      }
      else
      {
        IntegrationLoginWindow.Instance.LoginToSharepointWithCustomUrl(formedHostName, OnRequestDone, true);
      }
    }
    private void OnRequestDone(bool isLoggedIn)
    {
      SetInProgress(false);

      // Success closes the screen in LogIn mode, or opens the library screen in ConnectProject
      // mode. Failure traces a warning and leaves the form editable for another try.
      if (isLoggedIn)
      {
        switch (mode)
        {
          case Mode.ConnectProject: CloseAndProceedConnectProject(); break;
          default: CloseByInternalUserActions(); break;
        }
      }
      else
      {
        Trace.Warning(string.Format(UserText.FailedToLogInUsingProvidedHostNameFormat, formedHostName));
      }
    }
    private void SetInProgress(bool inProgress)
    {
      // The Continue footer and the progress footer are mutually exclusive, and the input is
      // locked while a request is pending.
      continueHolder.SetActive(!inProgress);
      progressHolder.SetActive(inProgress);
      progressAnim.IsActive = inProgress;
      urlInput.interactable = !inProgress;
    }
    private void IsThisVisible_OnChanged(bool isVisible)
    {
      canvas.enabled = isVisible;
    }

    private void CloseAndProceedConnectProject()
    {
      // Opens the library screen with the validated host; this screen's own state is not reverted
      // here.
      connectLibsScreen.ShowConnect(formedHostName);
    }

    private void CloseByInternalUserActions()
    {
      FeaturesController logicInstance = Singleton<FeaturesController>.Instance;
      // Reverting only from one of this screen's two states keeps a click here from reverting some
      // other screen's state.
      if (logicInstance.CurrentState == ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN ||
          logicInstance.CurrentState == ScreensEnum.ENTER_SHAREPOINT_URL_CONNECT)
      {
        logicInstance.RevertState(true);
      }
    }
    private void CancelBtn_OnClick()
    {
      CloseByInternalUserActions();
      // OnCancel is raised after the revert is requested, so listeners such as
      // SharepointIntegrationLinkTask run once the state has been rolled back.
      OnCancel?.Invoke();
    }

    /// <summary>
    /// Key input is matched against the Escape and Return triggers built in Awake.
    /// </summary>
    public void Consume(IReusableData inputData) => Strategy.Consume(inputData, triggers);

    public void Fill(Input2Log log)
    {
      log.Add("Enter Sharepoint URL screen");
      UIHelperShared.Fill(log, triggers, true);
    }
  }
}
