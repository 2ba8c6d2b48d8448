/*
 * Edits the proxy configuration. Show copies the stored Web.ProxySettings into a switch and four
 * text fields. OK either applies the entered values through ProxySettingsManager or turns the
 * proxy off. While an apply request runs, the OK button is swapped for an indicator and every
 * control is made passive. OnRequestDone undoes both, then raises finish on success or shows the
 * error message on failure. The switch enables or disables the four field groups, and the port
 * field refuses non-digit text.
 */
using amazon.lib;
using amazon;
using application.logic;
using aux;
using iGUI;
using DorviLin;
using System.Text.RegularExpressions;
using ui.common;
using UnityEngine;
using ui.text;
using System;
using vim;
using ralveto;
using Web = amazon.lib.Web;

public class GUIProxySettings : MonoBehaviour
{
    [SerializeField]
    private iGUIContainer container;

    [SerializeField] 
    private ToggleButton useProxySettingsButton;

    [Space]
    [SerializeField] 
    private Area addressGroup;
    [SerializeField]
    private TextControl addressInputElement;

    [Space]
    [SerializeField] 
    private Area portGroup;
    [SerializeField] 
    private TextControl portInputElement;

    [Space]
    [SerializeField]
    private Area loginGroup;
    [SerializeField]
    private TextControl loginInputElement;

    [Space]
    [SerializeField]
    private Area passwordGroup;
    [SerializeField] 
    private TextControl passwordInputElement;

    [Space]
    [SerializeField] 
    private Element indicator;
    [SerializeField] 
    private Element errorMessage;
    [SerializeField] 
    private Element okButton;

    /// <summary>
    /// Starts with an empty handler so it can be raised without a null check. It is raised after a
    /// successful apply, or after turning the proxy off.
    /// </summary>
    public event Action finish = () => { };

    public bool IsVisible => container.enabled;

    private void Awake()
    {
        okButton.clickCallback += HandleOkCallback;
        useProxySettingsButton.clickCallback += HandleSwitchClick;
        useProxySettingsButton.CurrentStateChanged += HandleSwitchChanged;
        portInputElement.ShouldChangeValue += HandleShouldChangePortValue;
    }

    /// <summary>
    /// Veto callback for port edits, where arg2 is the proposed text. Empty text is allowed so the
    /// field can be cleared; anything else must be all digits, so "8080" passes while "80a" or "-1"
    /// is refused.
    /// </summary>
    private bool HandleShouldChangePortValue(string arg1, string arg2)
    {
        if (string.IsNullOrEmpty(arg2)) return true;
        return Regex.IsMatch(arg2, "^\\d+$");
    }

    public void Show()
    {
        LoadSettings();

        container.enabled = true;
        ToggleIndicatorAndOk(true);
        errorMessage.enabled = false;
    }

    public void Hide()
    {
        container.enabled = false;
        ToggleIndicatorAndOk(true);
    }

    private void HandleSwitchClick()
    {
        // The state check runs after Toggle, so the fields are refilled from stored settings only
        // when the switch is being turned on.
        useProxySettingsButton.Toggle();
        if(useProxySettingsButton.CurrentState == (int)ToggleButtonState.ON)
            LoadTextFields();
    }

    private void HandleSwitchChanged(int enableTextFields)
    {
        ToggleTextFields(enableTextFields == (int) ToggleButtonState.ON);
    }

    private void ToggleTextFields(bool enableTextFields)
    {
        addressGroup.Passive = !enableTextFields;
        portGroup.Passive = !enableTextFields;
        loginGroup.Passive = !enableTextFields;
        passwordGroup.Passive = !enableTextFields;
    }

    /// <summary>
    /// Unlike ToggleTextFields, this also locks the switch itself, so the form cannot change while
    /// a request is in flight.
    /// </summary>
    private void ToggleControlsPassive(bool bReadonly)
    {
        useProxySettingsButton.Passive = bReadonly;
        addressGroup.Passive = bReadonly;
        portGroup.Passive = bReadonly;
        loginGroup.Passive = bReadonly;
        passwordGroup.Passive = bReadonly;
    }

    private void HandleOkCallback()
    {
        errorMessage.enabled = false;
        // The uploader stop is started but not awaited, and is skipped when no ViewerMaster
        // instance exists.
        ViewerMaster.Instance?.UploaderStopAsync();
        if (useProxySettingsButton.CurrentState == (int)ToggleButtonState.ON)
        {
            ToggleIndicatorAndOk(false);
            ToggleControlsPassive(true);

            // An unparsable port, such as an empty field or "99999999999" (beyond int range), is
            // sent as 0.
            if (!int.TryParse(portInputElement.Value, out int port))
                port = 0;
            ProxySettingsManager.TurnOnProxySettings(
                addressInputElement.Value,
                port,
                loginInputElement.Value,
                passwordInputElement.Value,
                OnRequestDone);
        }
        else
        {
            // Turning off leaves the indicator and controls untouched and raises finish whatever
            // result the callback receives.
            ProxySettingsManager.TurnOffProxySettings((res) =>
            {
                finish();
                return;
            });
        }
    }

    private void ToggleIndicatorAndOk(bool okVisible)
    {
        okButton.enabled = okVisible;
        indicator.enabled = !okVisible;
    }

    private void OnRequestDone(Result result)
    {
        // Only Result.Done counts as success; any other result keeps the popup open with the error
        // message shown.
        var isOk = result == Result.Done;
        ToggleIndicatorAndOk(true);
        ToggleControlsPassive(false);
        if (isOk)
        {
            finish();
        }
        else
        {
            errorMessage.enabled = true;
        }
    }

    private void LoadSettings()
    {
        // State
        var isCheckProxyEnabled = Web.ProxySettings.IsOn;
        useProxySettingsButton.CurrentState = isCheckProxyEnabled ? (int) ToggleButtonState.ON : (int)ToggleButtonState.OFF;

        // Settings
        LoadTextFields();
        // Field groups are editable only when the stored proxy state is on.
        ToggleTextFields(isCheckProxyEnabled);
    }

    private void LoadTextFields()
    {
        // A null host, user name or password is shown as empty text rather than null.
        addressInputElement.Value = Web.ProxySettings.host ?? string.Empty;
        portInputElement.Value = Web.ProxySettings.port.ToString();
        loginInputElement.Value = Web.ProxySettings.UserName ?? string.Empty;
        passwordInputElement.Value = Web.ProxySettings.Password ?? string.Empty;
    }
}
