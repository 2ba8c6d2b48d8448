/*
 * The device-limit screen for login. It creates a DeviceLimitScreenModel each time it appears and
 * disposes it when it disappears. It repaints in LateUpdate once the model signals a change, and
 * it passes login, cancel, retry and device-delete actions to the model. The nested Controller
 * listens to temporary-login and screen-state events to show or minimize the screen. Return and
 * Escape act as the login and cancel buttons. Consume also marks all remaining input as consumed.
 */
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;

namespace login
{
  [RequireComponent(typeof(Canvas))]
  public sealed class DeviceLimitScreen : ui5.Screen5, IToggleConsumer, IConsumer
  {
    [Header("Common")]
    [SerializeField] private Text           limitDisclaimerElement = null;

    [SerializeField] private GameObject     warningDisclaimerGroup = null;
    [SerializeField] private GameObject     loginDisclaimerGroup = null;

    [SerializeField] private Area5 logInElement = null;
    [SerializeField] private Area5 cancelElement = null;

    [Header("Devices")]
    [SerializeField] private DevicesCollectionController devicesController = null;

    [Header("Information")]
    [SerializeField] private GameObject     progressContainer = null;
    [SerializeField] private Text           progressMessageElement = null;

    [Space]
    [SerializeField] private GameObject     errorContainer = null;
    [SerializeField] private Text           errorMessageElement = null;

    [SerializeField] private Area5          retryElement = null;

    /// <summary>
    /// A dirty flag set by FireRepaintRequest and cleared in LateUpdate after a repaint. Several
    /// changes within one frame therefore cause a single repaint, and none happens while the screen
    /// is hidden.
    /// </summary>
    private bool                            _doesNeedRepaint;

    private DeviceLimitScreenModel          _model;
    private IEnumerable<TriggerData>        hotkeys;

    protected override void                 ViewDidAppear()
    {
      base.ViewDidAppear();

      // A new model is made on every appearance. The Model setter disposes any previous one.
      Model = new DeviceLimitScreenModel();

      FireRepaintRequest();
    }

    protected override void                 ViewDidDisappear()
    {
      base.ViewDidDisappear();

      Release();
    }

    private void                            FireRepaintRequest() => _doesNeedRepaint = true;

    private void                            Repaint()
    {
      RepaintElements();
      UpdateInteractivity();
    }

    private void                            RepaintElements()
    {
      limitDisclaimerElement.text = UserText.GetLocalizedString("Login.DeviceLimit.LimitDisclaimer");

      // A null model counts as the limit not being reached.
      bool isDrivet = Model?.IsLimitReached ?? false;
      warningDisclaimerGroup.SetActive(isDrivet);
      loginDisclaimerGroup.SetActive(!isDrivet);

      bool isDeviceStrvicesVisible = Model?.Devices != null;
      devicesController.gameObject.SetActive(isDeviceStrvicesVisible);

      // The count is green only when IsLimitReached is false. When the limit is reached, or the
      // model is null (the nullable comparison gives false), it is red.
      string color = Model?.IsLimitReached == false ? "2CB92C" : "CC2929";

      string colorText = UserText.GetLocalizedString("Device count: <b>{0}</b>  |  Allowed: <b>{1}</b>");
      // The device count is wrapped in the chosen color and placed before the allowed limit. With
      // a null model or null device list, both arguments are null.
      string comment   = string.Format(colorText, ModelStateHelper.FormatByColor(Model?.Devices?.Count.ToString(), color), Model?.DeviceLimit);
      devicesController.RepaintSessionText(comment);

      // The null-conditional chain gives null when the model is null, and null hides the progress
      // container.
      string progressMessage           = Model?.ProgressMessage.Value;
      bool   progressMessageIsVisible  = false == string.IsNullOrEmpty(progressMessage);
      progressContainer.gameObject.SetActive(progressMessageIsVisible);
      progressMessageElement.text = progressMessage;

      string errorMessage             = Model?.ErrorMessage.Value;
      bool   errorMessageIsVisible    = false == string.IsNullOrEmpty(errorMessage);
      errorContainer.SetActive(errorMessageIsVisible);
      errorMessageElement.text = errorMessage;

      bool retryIsVisible = Model?.IsRetryVisible ?? false;
      retryElement.gameObject.SetActive(retryIsVisible);
    }

    private void                            UpdateInteractivity()
    {
      bool state = Model?.IsInteractable ?? false;
      devicesController.Interactable.Value = state;
      // Login is enabled only when authorization is needed and the model reports that the limit
      // has not been reached. A null model disables it.
      logInElement.interactable            = RevisionControl.NeedAuthorization && Model?.IsLimitReached == false;
    }

    /// <summary>
    /// The setter ignores the same instance. For an old model it unsubscribes its events and
    /// disposes it. For a new model it subscribes and starts the async device request. In every
    /// case it ends with SyncData, which pushes the current device list (possibly null) to the
    /// collection and marks a repaint.
    /// </summary>
    private DeviceLimitScreenModel Model
    {
      set
      {
        if (_model == value) return;

        if (_model != null)
        {
          _model.OnChanged -= FireRepaintRequest;
          _model.OnSyncData -= SyncData;
          _model.Dispose();
        }

        _model = value;

        if (_model != null)
        {
          _model.OnChanged += FireRepaintRequest;
          _model.OnSyncData += SyncData;

          _model.RequestDevicesAsync();
        }

        SyncData();
      }
      get => _model;
    }

    protected override void                 Start()
    {
      forceHideOnStart = false;
      base.Start();

      InitializeHotkeys();

      logInElement.onPointerClickWasOccurred += (data) =>
      {
        // Once the finish-login request calls back, the screen state is reverted no matter what
        // the Result holds.
        Model?.RequestFinishLogInAsync((Result result) =>
                                       {
                                         FeaturesController.Instance.RevertState(true);
                                       });
      };
      cancelElement.onPointerClickWasOccurred += (data) =>
      {
        // Cancel goes back to the login screen when authorization is needed. Otherwise it only
        // reverts the screen state.
        if (RevisionControl.NeedAuthorization)
          DeviceLimitScreenModel.ShowLoginScreen();
        else
          FeaturesController.Instance.RevertState(true);
      };
      retryElement.onPointerClickWasOccurred += (data) => { Model?.FireRetryAction(); };

      devicesController.OnDeleteItem += (device) => { Model?.RequestDeleteDeviceAsync(device); };
    }

    protected override void                 ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
    }

    private void                            SyncData()
    {
      devicesController.Models = Model?.Devices;
      FireRepaintRequest();
    }

    /// <summary>
    /// Repaint runs before Tick, so changes raised during Tick are painted on the next visible
    /// frame.
    /// </summary>
    private void                            LateUpdate()
    {
      if (IsVisible == false) return;

      if (_doesNeedRepaint == true)
      {
        Repaint();
        _doesNeedRepaint = false;
      }

      Model?.Tick();
    }

    /// <summary>
    /// If the device-limit state is already current, this only un-minimizes the screen. Otherwise
    /// it switches the global state to it.
    /// </summary>
    public void                             Show()
    {
      if (FeaturesController.Instance.CurrentState == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN)
      {
        IsMinimized = false;
      }
      else
      {
        FeaturesController.Instance.CurrentState = ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN;
      }
    }

    private void                            Release()
    {
      Model = null;
    }

    /// <summary>
    /// An instance made through LSingleton subscribes in its constructor. Its finalizer
    /// unsubscribes and checks FeaturesController.Instance for null before detaching from it.
    /// </summary>
    public sealed class Controller
    {
      public static Controller Instance => LSingleton<Controller>.Instance;

      public Controller()
      {
        RevisionControl.OnCurrentUserLoginTemporary += ShowScreen;
        FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
      }

      ~Controller()
      {
        RevisionControl.OnCurrentUserLoginTemporary -= ShowScreen;
        if (FeaturesController.Instance != null)
        {
          FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
        }
      }

      private void ShowScreen()
      {
        DeviceLimitScreen.Instance.Show();
      }

      private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
      {
        // Message and modal boxes are skipped, so opening a popup neither shows nor minimizes this
        // screen.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) //popup
        {
          return;
        }

        if (to == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN)
        {
          DeviceLimitScreen.Instance.Show();
        }
        else if (from == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN && DeviceLimitScreen.IsViewInstantiated)
        {
          DeviceLimitScreen.Instance.IsMinimized = true;
        }
      }
    }

    public static DeviceLimitScreen Instance => Singleton<DeviceLimitScreen>.Instance;
    public static bool IsViewInstantiated => Singleton<DeviceLimitScreen>.IsInstantiated();

    #region Input2

    private void InitializeHotkeys()
    {
      hotkeys = GetTriggers();
    }

    private IEnumerable<TriggerData> GetTriggers()
    {
      var items = new List<TriggerData>();

      items.Add(logInElement.Generate(new HotKeyConfig(KeyCode.Return)));
      items.Add(cancelElement.Generate(new HotKeyConfig(KeyCode.Escape)));

      return items;
    }

    /// <summary>
    /// After the hotkeys are processed, all remaining input data is marked as consumed.
    /// </summary>
    void            IConsumer.Consume(IReusableData inputData)
    {
      Strategy.Consume(inputData, hotkeys);
      inputData.ConsumeAllData();
    }

    void            IConsumer.Fill(Input2Log log)
    {
      log.Add(UnityHelpersShared.FullName(this));

      UIHelperShared.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// The consumer is active exactly while the screen is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible;

    #endregion Input2

  }
}
