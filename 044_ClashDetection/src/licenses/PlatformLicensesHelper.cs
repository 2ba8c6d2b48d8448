/*
 * Opens a message-box popup with an exclamation icon and two choices. Authenticate shows the login
 * screen for the given license, or for null when none is passed. Cancel, also bound to Escape, has
 * an empty reaction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using iGUI;
using aux;
using Area5 = ui.common.Area;
using amazon.lib;
using static vim.UserInfo;

namespace licenses
{
    public static class PlatformLicensesHelper
    {
        public static void ShowAuthWarning(string message, UserInfo.License? license = null)
        {
            async.InterruptionViewParams Params = new async.InterruptionViewParams
            {
                iconType = async.IconTypeEnum.Exclamation,
                DecisionTitle1 = UserText.GetLocalizedString("Authenticate"),
                DecisionReaction1 = () => Singleton<ui.screens.LoginScreen>.Instance.Show(license),
                DecisionTitle2 = UserText.Cancel,
                DecisionReaction2 = () => { },
                DecisionHotkey2 = KeyCode.Escape,
            };
            
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, Params);
        }
    }
}
