/*
 * Shows a warning dialog with Continue and Cancel buttons and a don't-show-again checkbox. It
 * skips the dialog when the user has suppressed it for the current
 * ClashTestsManager.MaxSupportedVersion, and it keeps that choice in Unity PlayerPrefs.
 */
using System;
using System.Threading.Tasks;

namespace ClashDetection
{
    public class LowVersionWarningViewStrategy
    {
        const string VersionSaveKey  = "ClashTest_LowVersionWarning_Version";
        bool         canShow;
        public LowVersionWarningViewStrategy()
        {
            // -1 is the default when nothing was saved, so the warning shows until a choice is
            // stored. A stored value counts only for that version: for example, with 3 stored and
            // MaxSupportedVersion at 4, the warning shows again.
            int supressedVersion = UnityEngine.PlayerPrefs.GetInt( VersionSaveKey, -1 );
            canShow = supressedVersion < ClashTestsManager.MaxSupportedVersion;
        }

        public async Task<bool> ShowWarningIfRequired( string header )
        {
            // A suppressed warning counts as the user choosing to continue.
            if( !canShow )
                return true;
            
            var interruptionViewParams = new vim.AppOp.InterruptionViewParams()
            {
                iconType       = vim.AppOp.IconTypeEnum.Warn,
                DecisionTitle1 = "Popup.LowVersionWarning.Button.Continue".LocalizeString(),
                DecisionTitle2 = "Popup.LowVersionWarning.Button.Cancel".LocalizeString()
            };

            var messageBoxPrams = new IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams()
            {
                RememberChoiceTitle        = "Popup.LowVersionWarning.Checkbox.DontShowAgain".LocalizeString(),
                RememberChoiceDefaultState = false,
            };

            var ( decision, remember ) = await aux.SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance
                                                                                                        .ShowMessageAsync( 
                                                                                                            header,
                                                                                                            interruptionViewParams,
                                                                                                            messageBoxPrams );

            // Only the first button, Continue, returns true; Cancel or any other decision returns
            // false.
            bool result = decision == @async.UserDecisionEnum.Decision1;

            // The checkbox counts only together with Continue, so Cancel with the box ticked does
            // not suppress the warning.
            if( remember && result )
                DontShowAgain();

            return result;
        }

        void DontShowAgain()
        {
            UnityEngine.PlayerPrefs.SetInt( VersionSaveKey, ClashTestsManager.MaxSupportedVersion );
            // Also stops the dialog on this instance without reading PlayerPrefs again.
            canShow = false;
        }
    }
}
