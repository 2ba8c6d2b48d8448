/*
 * Asks for confirmation before an image attachment proceeds, unless the setting that shows this
 * warning is off. The dialog offers continue, cancel and a don't-show-again checkbox. The result
 * is true only for continue, or when the warning is off.
 */
using System.Threading.Tasks;
using aux;
using vim;
using AppOp = vim.AppOp;

namespace issue.chat
{
    public static class MessageAboutChatAttachImageEditionStrategy
    {
        private static bool NeedShow
        {
            get { return Singleton<SettingsService>.Instance.CurrentSettings.ShowMessageAboutChatAttachImageEdition; }
        }
        
        public static async Task<bool> ShowWarningIfRequired()
        {
            // With the warning disabled, the action is allowed without asking.
            if (!NeedShow) return true;
            
            AppOp.InterruptionViewParams interruptionViewParams = new AppOp.InterruptionViewParams()
            {
                iconType = AppOp.IconTypeEnum.Download,
                DecisionTitle1 = "Popup.MessageAboutChatAttachImageEdition.Button.Continue".LocalizeString(),
                DecisionTitle2 = "Popup.MessageAboutChatAttachImageEdition.Button.Cancel".LocalizeString()
            };
            
            IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams rememberChoiceParams = 
                new IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams()
                {
                    RememberChoiceTitle = "Popup.MessageAboutChatAttachImageEdition.Checkbox.DontShowAgain".LocalizeString(),
                    RememberChoiceDefaultState = false
                };
            
            var (userDecision, isChoiceChecked) = await SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance.ShowMessageAsync(
                UserText.ChatAttachWarningAboutResolution, interruptionViewParams, rememberChoiceParams);

            var allow = userDecision == @async.UserDecisionEnum.Decision1;
            // The choice is remembered only on continue. Ticking the box and cancelling keeps the
            // warning on.
            if (isChoiceChecked && allow)
            {
                DontShowAgain();
            }
            
            return allow;
        }
        
        private static void DontShowAgain()
        {
            Singleton<SettingsService>.Instance.CurrentSettings.ShowMessageAboutChatAttachImageEdition = false;
        }
    }
}
