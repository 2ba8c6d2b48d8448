/*
 * Editor-configured asset holding the background colors and icons for each message box header
 * type. GetStyle looks up the color, sprite and default caption for a type in one call.
 */
using UnityEngine;

namespace Styles
{
    /// <summary>
    /// The attribute lets this asset be created from the editor's create menu.
    /// </summary>
    [CreateAssetMenu(menuName = "Scriptable Objects/MessageBoxHeaderStyles")]
    public class MessageBoxHeaderStyleSO : ScriptableObject
    {
        public Color DefaultColor;
        public Sprite InfoSpr;
        public Color ErrorColor;
        public Sprite ErrorSpr;
        public Color WarningColor;
        public Sprite WarningSpr;
        public Color ConfirmationColor;
        public Sprite ConfirmationSpr;
        public Color SuccessColor;
        public Sprite SuccessSpr;

        public (Color bgColor, Sprite iconSpr, string caption) GetStyle(eMessageBoxHeaderType type)
        {
            switch (type)
            {
                case eMessageBoxHeaderType.None:
                    // None gets the default color with no icon and an empty caption, the same
                    // result as the fallback branch below.
                    return (DefaultColor, null, string.Empty);
                case eMessageBoxHeaderType.Info:
                    // Info has no color field of its own and reuses DefaultColor.
                    return (DefaultColor, InfoSpr, aux.UserText.InfomationTitle);
                case eMessageBoxHeaderType.Error:
                    return (ErrorColor, ErrorSpr, aux.UserText.ErrorTitle);
                case eMessageBoxHeaderType.Warning:
                    return (WarningColor, WarningSpr, aux.UserText.WarningTitle);
                case eMessageBoxHeaderType.Confirmation:
                    return (ConfirmationColor, ConfirmationSpr, aux.UserText.ConfirmationTitle);
                case eMessageBoxHeaderType.Success:
                    return (SuccessColor, SuccessSpr, aux.UserText.SuccessTitle);
                default:
                    Debug.LogError($"Unhandled header type: {type}");
                    return (DefaultColor, null, string.Empty);
            }
        }
    }
}
