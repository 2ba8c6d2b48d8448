/*
 * Drives a Unity InputField that edits a length stored in feet. Refresh writes a feet value as
 * text and rebuilds the unit caption, and GetFeets parses the current text back to feet through
 * ClashDetectionDataHelper. Awake filters typed characters and re-raises the field's change and
 * end-edit callbacks as events without arguments, so listeners read Text or GetFeets themselves.
 */
using UnityEngine.UI;
using UnityEngine;
using settings;

public class LinearUnitInputField : MonoBehaviour
{
    [SerializeField] protected InputField inputField;
    [SerializeField] private Text unitCaption;
    /// <summary>
    /// The localized string for this key receives the feet or meters caption as its format
    /// argument.
    /// </summary>
    [SerializeField] private string captionLocalizationKey = "CD.ClashingType.Vertical";

    private static ApplicationOptions settings => aux.Singleton<SettingsService>.Instance.CurrentSettings;

    private bool isCurrentUnitsFeets = true;

    public string Text
    {
        get => inputField.text;
        set => inputField.text = value;
    }

    public event System.Action OnValueChanged; 
    public event System.Action OnEndEdit; 

    private void Awake()
    {
        inputField.onValidateInput += ValidateInputHandler;
        inputField.onValueChanged.AddListener((string val) =>
        {
            OnValueChanged?.Invoke();
        });
        inputField.onEndEdit.AddListener((string value) =>
        {
            OnEndEdit?.Invoke();
        });
    }

    public void Refresh(float feets)
    {
        RefreshCurrentUnits();
        RefreshInputFieldValue(feets);
    }

    public float GetFeets()
    {
        return ClashDetection.ClashDetectionDataHelper.StringToFeet(inputField.text);
    }

    public void SetCaptionLocKey(string locKey)
    {
        captionLocalizationKey = locKey;
        // Rebuilds the caption at once with the units currently set, leaving the text unchanged.
        RefreshCurrentUnitsCaption();
    }

    public void SetIsInteractable(bool value)
    {
        inputField.interactable = value;
    }

    private void RefreshCurrentUnits()
    {
        isCurrentUnitsFeets = UnitsConverter.IsCurrentUnitsFeets();
        var currentCaption = isCurrentUnitsFeets
            ? UnitsConverter.FeetCaption
            : UnitsConverter.MetersCaption;

        unitCaption.text = StringExtensions.FormatString(StringExtensions.LocalizeString(captionLocalizationKey),currentCaption);
    }

    private void RefreshInputFieldValue(float feet)
    {
        inputField.text = ClashDetection.ClashDetectionDataHelper.FeetToString(feet);
    }

    private void RefreshCurrentUnitsCaption()
    {
        isCurrentUnitsFeets = UnitsConverter.IsCurrentUnitsFeets();
        var currentCaption = isCurrentUnitsFeets
            ? UnitsConverter.FeetCaption
            : UnitsConverter.MetersCaption;

        unitCaption.text = StringExtensions.FormatString(StringExtensions.LocalizeString(captionLocalizationKey),currentCaption);
    }

    private char ValidateInputHandler(string text, int charIndex, char addedChar)
    {
        // Digits always pass, and a single decimal separator, dot or comma, is allowed only while
        // the text has none yet. For the text "3.5", typing ',' returns '\0', which the InputField
        // treats as rejecting the character.
        if (addedChar >= '0' && addedChar <= '9')
            return addedChar;
        if ((addedChar == '.' || addedChar == ',') && (text.IndexOfAny(new char[] { '.', ',' }) == -1))
            return addedChar;

        return '\0';
    }
}
