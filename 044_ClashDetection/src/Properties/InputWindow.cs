/*
 * A single shared modal window asks the user for one line of text. Show stores the caller's
 * connector and callbacks, fills the texts and schedules focus. Each edit passes the trimmed text
 * to the edit callback, which may call ShowError or HideError, and the OK button is enabled only
 * for non-blank text with no error. OK, Cancel, Enter and Escape hide the window, clearing the
 * stored callbacks, and then run the callback captured beforehand. Visibility lives in
 * visibleProp, which toggles the canvas, and while visible the window swallows all input it is
 * handed.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using aux;

using iGUI;
using input2;

using ClashDetection;

namespace Properties {

  /// <summary>
  /// Это окно должно быть сингтоном, потому что будет использоваться в разных местах проекта.
  /// </summary>
  public class InputWindow : MonoBehaviour, IToggleConsumer, IPopupVisible {
    [SerializeField]
    InputField   inputField;
    [SerializeField]
    Button       btnOk;
    [SerializeField]
    Button       btnCancel;
    [SerializeField]
    Text         errorMessage;
    [SerializeField]
    Text         mainText;
    [SerializeField]
    Text         titleText;
    [SerializeField]
    Text         inputFieldName;
    [SerializeField]
    GUIGesturesHandler5 gestureHandler;

    [SerializeField]
    Canvas       canvas;

    public Canvas Canvas { get { return this.canvas; } }

    public static InputWindow Instance { get { return Singleton<InputWindow>.Instance; } }

    /// <summary>
    /// This action is used for validation of the input window's data. <br/>
    /// It's called each time the text inside the input field is changed.
    /// </summary>
    Action<string> OnEditCallback;
    /// <summary>
    /// Вызывается при нажатии на кнопку Ок
    /// </summary>
    Action<string> OnOkBtnClicked;

    Action    OnCancel;

    /// <summary>
    /// Indicates whether the user input is correct, and so the input window can be accepted
    /// </summary>
    bool canAccept = false;

    /// <summary>
    /// Frames left before the field is focused. Show sets 2, and Update counts 2 to 1, then 1 to 0,
    /// focusing on that second frame; 0 means nothing is pending.
    /// </summary>
    int focusAfterFrame;

    /// <summary>
    /// Wires the field and buttons once and registers the window with the input system and the 3D
    /// panels as a blocker. Hotkeys are built here so that Consume has triggerData.
    /// </summary>
    void Awake() {
      visibleProp.OnChanged += this.VisibleProp_OnChanged;

      inputField.onValueChanged.AddListener(this.Text_ValueChanged);
      btnOk.onClick.AddListener(this.Ok_ClickHandler);
      btnCancel.onClick.AddListener(this.Cancel_ClickHandler);

      iGUIHelper.RegisterUI5Msg(this.visibleProp);
      LSingleton<Input2>.Instance
        .RegisterBlocker(this);

      LSingleton<Panels3D>.Instance.AddGestureBlocker(this.GetBlocker());

      this.InitHotkeys();
    }

    void Update() {

      if (focusAfterFrame > 0) {
        focusAfterFrame--;
        if (focusAfterFrame <= 0) {
          this.FocusInputField();
        }
      }
    }

    void VisibleProp_OnChanged(bool visible) {
      this.canvas.enabled = visible;
    }

    /// <summary>
    /// The edit callback runs before the button refresh, so an error it sets through ShowError
    /// already disables OK. The callback sees trimmed text, while RefreshBtnOkState reads the raw
    /// field.
    /// </summary>
    void Text_ValueChanged(string newValue) {
       newValue = newValue.Trim();
      
      OnEditCallback?.Invoke(newValue);

      RefreshBtnOkState();
    }

    #region ErrorState

    void RefreshBtnOkState() {
      this.canAccept = !string.IsNullOrWhiteSpace(this.inputField.text) && string.IsNullOrEmpty(this.errorMessage.text);
      this.btnOk.interactable = canAccept;
    }

    void RefreshErrorMessageGroup() {
      // The error's parent group is shown only while the message is non-empty.
      this.errorMessage.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(this.errorMessage.text));
    }


    #endregion

    #region hide/show

    public void Show(IInputWindowConnector connector, string Title, Action<string> doneCallback, string inputFieldValue = "") {
      this.Show(connector, Title, "", "", null, doneCallback, null, inputFieldValue);
    }

    /// <summary>
    /// The error is cleared before the field text is assigned, so any validation the assignment
    /// triggers through onValueChanged starts without a stale error. A null or empty Message or
    /// InputFieldName hides its element.
    /// </summary>
    public void Show(IInputWindowConnector connector, string Title, string Message, string InputFieldName, Action<string> onEdit, Action<string> onSuccess, Action onCancel = null, string inputFieldValue = "") {
      this.currentConnector = connector;

      this.titleText.text = Title;
      bool hasMessage = !string.IsNullOrEmpty(Message);
      this.mainText.text = Message;
      this.mainText.transform.parent.gameObject.SetActive(hasMessage);
      bool hasFieldName = !string.IsNullOrEmpty(InputFieldName);
      this.inputFieldName.text = InputFieldName;
      this.inputFieldName.gameObject.SetActive(hasFieldName);

      this.OnEditCallback = onEdit;
      this.OnOkBtnClicked = onSuccess;
      this.OnCancel = onCancel;

      this.HideError();
      this.inputField.text = inputFieldValue;
      this.Show();
    }

    IInputWindowConnector currentConnector;

    /// <summary>
    /// Acts only for the connector that opened the current window, so a stale caller cannot close
    /// another caller's prompt. Closing goes through the cancel path, so that caller's onCancel
    /// runs.
    /// </summary>
    public void Close(IInputWindowConnector connector) {

      if (currentConnector == connector) {
        Cancel_ClickHandler();
      }
    }

    public void ShowError(string err) {
      this.errorMessage.text = err;
      this.RefreshErrorMessageGroup();
      this.RefreshBtnOkState();
    }

    public void HideError() {
      this.errorMessage.text = "";
      this.RefreshErrorMessageGroup();
      this.RefreshBtnOkState();
    }

    #region hide/show
    /// <summary>
    /// The callback is copied before Hide clears it and is invoked afterwards, so the callback may
    /// call Show again without its new callbacks being wiped.
    /// </summary>
    void Ok_ClickHandler() {
      if (canAccept) {
        string str = this.inputField.text.Trim();
        var onOkBtnClicked = OnOkBtnClicked;
        Hide();

        onOkBtnClicked?.Invoke(str);
      }
    }

    void Cancel_ClickHandler() {
      var c = OnCancel;
      Hide();

      c?.Invoke();
    }

    void Show() {
      HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);

      this.visibleProp.Value = true;
      OnInteracted?.Invoke();
      this.focusAfterFrame = 2;//Подсмотрено здесь https://answers.unity.com/questions/1125096/inputfield-currently-selected-but-no-visual-indica.html
    }

    void FocusInputField() {
      this.inputField.Select();
      this.inputField.ActivateInputField();
    }

    void Hide() {
      if (this.inputField.isFocused) {
        this.inputField.OnDeselect(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
      }
      this.currentConnector = null;
      this.visibleProp.Value = false;
      this.OnEditCallback = null;
      this.OnOkBtnClicked = null;
      this.OnCancel = null;
    }
    #endregion

    EventedProperty<bool> visibleProp = new EventedProperty<bool>();

    public bool IsActive { get { return this.visibleProp.Value; } }

    IGetEventedProperty<bool> IPopupVisible.VisibleProp {
      get {
        return this.visibleProp;
      }
    }


    public void SetInputText(string str) {
      this.inputField.text = str;
      //при каждом изменении текста нужно оценивать возможность принятия окна
      this.RefreshBtnOkState();
    }

    public event Action OnInteracted;
    #endregion

    #region hotkeys
    void InitHotkeys() {
      this.triggerData = new List<TriggerData>() {
        new TriggerData("On Enter",  Ok_ClickHandler,     new HotKeyConfig(KeyCode.Return,  HotkeyOptions.FullMatch_Blocker_NotLetter)),
        new TriggerData("On Escape", Cancel_ClickHandler, new HotKeyConfig(KeyCode.Escape,  HotkeyOptions.FullMatch_Blocker_NotLetter))

      };
    }

    /// <summary>
    /// While visible, Enter and Escape are dispatched through the triggers, and then all remaining
    /// input data is consumed so nothing reaches later consumers. While hidden, the input is left
    /// untouched.
    /// </summary>
    public void Consume(IReusableData inputData) {
      if (this.IsActive) {

        Strategy.Consume(inputData, this.triggerData);

        inputData.ConsumeAllData();
      }
    }

    public void Fill(Input2Log log) {
    }

    public IGestureHandler GetBlocker() {
      return this.gestureHandler;
    }

    #endregion



    List<TriggerData> triggerData;

    public class Connector : IInputWindowConnector {
      public string Name { get; private set; }
      public Connector(string name) {
        this.Name = name;
      }

      /// <summary>
      /// Checks IsInstantiated first so that closing never creates the window.
      /// </summary>
      public void CallCloseWindow() {
        if (Singleton<InputWindow>.IsInstantiated()) {
          InputWindow.Instance.Close(this);
        }
      }
    }

  }
}
