/*
 * Header data for a message box, holding its type and a caption that defaults to the localized
 * title for that type when none is given.
 */
using UnityEngine;

namespace Styles
{
    public struct MessageBoxHeader
    {
        public readonly eMessageBoxHeaderType Type;
        public readonly string Caption;

        public MessageBoxHeader(eMessageBoxHeaderType type, string caption = null)
        {
            Type = type;
            // Both null and empty captions fall back to the default title, so a caller cannot
            // force a blank caption for a typed header.
            Caption = string.IsNullOrEmpty(caption) ? ConvertToWindowTitle(type) : caption;
        }

        private static string ConvertToWindowTitle(eMessageBoxHeaderType type)
        {
            switch (type)
            {
                case eMessageBoxHeaderType.Info:
                    return aux.UserText.InfomationTitle;
                case eMessageBoxHeaderType.Error:
                    return aux.UserText.ErrorTitle;
                case eMessageBoxHeaderType.Warning:
                    return aux.UserText.WarningTitle;
                case eMessageBoxHeaderType.Confirmation:
                    return aux.UserText.ConfirmationTitle;
                case eMessageBoxHeaderType.Success:
                    return aux.UserText.SuccessTitle;
                default:
                    // None and any unlisted type have no default title, so the caption is left
                    // empty.
                    return "";
            }
        }
    }
}
