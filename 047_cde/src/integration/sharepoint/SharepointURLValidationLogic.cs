/*
 * Normalizes SharePoint site input in two stages: per keystroke, ValidateInputCharacter rejects
 * whitespace and lowercases letters; on full validation, the text goes to the library's trim
 * request and a successful result has its http or https scheme stripped before reaching the
 * caller.
 */
using System;
using amazon.lib;

namespace integration.sharepoint
{
    /** Abstract validation/correction logic for url text fields. */
    public static class SharepointURLValidationLogic
    {
        private const string HttpPrefix = "http://";
        private const string HttpsPrefix = "https://";
        
        private const StringComparison StrComparison = StringComparison.InvariantCultureIgnoreCase;

        /// <summary>
        /// text and charIndex are not read; the result depends only on addedChar, and other
        /// characters pass through unchanged.
        /// </summary>
        public static char ValidateInputCharacter(string text, int charIndex, char addedChar)
        {
            // remove whitespaces
            if (char.IsWhiteSpace(addedChar))
            {
                return '\0';
            }
            
            // convert uppercase to lowercase
            if (char.IsUpper(addedChar))
            {
                return char.ToLowerInvariant(addedChar);
            }

            return addedChar;
        }

        public static void RequestFullValidation(string inputStr, Action<ResultInfo, string> callback)
        {
            Action<amazon.lib.ResultInfo, string> trimUrlCallback = (res, siteUrl) =>
            {
                // A failed request or a null URL reaches the callback unchanged.
                if (res.IsOk && siteUrl != null)
                {
                    siteUrl = FormHostName(siteUrl);
                }

                callback?.Invoke(res, siteUrl);
            };
            
            amazon.lib.CDE.SharePoint.RequestTrimUrl(inputStr, trimUrlCallback);
        }

        private static string FormHostName(string inputStr)
        {
            inputStr = inputStr.Trim();

            if (inputStr.StartsWith(HttpPrefix, StrComparison))
            {
                inputStr = inputStr.Substring(HttpPrefix.Length);
            }
            else if (inputStr.StartsWith(HttpsPrefix, StrComparison))
            {
                inputStr = inputStr.Substring(HttpsPrefix.Length);
            }

            return inputStr;
        }
    }
}
