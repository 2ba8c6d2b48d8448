/*
 * Asks the user a yes/no question about mixed logical operators through the shared async message
 * box, which has a remember-choice checkbox. Whether to show the question again is kept in Unity
 * player prefs.
 */
using System.Threading.Tasks;
using aux;
using vim;
using vim.AppOp;
using UserDecisionEnum = @async.UserDecisionEnum;

namespace FindItems
{
    public class ConfusingLogicalsWarning
    {
        /// <summary>
        /// Stored as an int where 1 means enabled. A missing key reads as 1, so the warning is on
        /// by default.
        /// </summary>
        private const string PrefsKey = "FindObjects_WarnAboutConfusingLogicals";

        public bool Enabled
        {
            get => UnityEngine.PlayerPrefs.GetInt(PrefsKey, 1) > 0;
            private set => UnityEngine.PlayerPrefs.SetInt(PrefsKey, value ? 1 : 0);
        }

        public async Task<bool> Show()
        {
            var popup = new InterruptionViewParams
            {
                iconType = IconTypeEnum.Question,
                DecisionTitle1 = UserText.FI_ConfusingLogicals_GroupORConditions,
                DecisionTitle2 = "Popup.ConfusingLogicalsWarning.Button.DontGroup".LocalizeString(),
            };
            var checkbox = new IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams
            {
                RememberChoiceTitle = "Popup.ConfusingLogicalsWarning.Checkbox.DontShowAgain".LocalizeString(),
                RememberChoiceDefaultState = false,
            };

            var (result, dontAskAgain) = await SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance
                .ShowMessageAsync(UserText.FI_ConfusingLogicals_Message, popup, checkbox);

            // Written after every answer: ticking the checkbox turns the warning off, and leaving
            // it unticked turns it on again.
            Enabled = !dontAskAgain;
            // Returns true only for a Yes decision; any other decision gives false.
            return result == UserDecisionEnum.Yes;
        }
    }
}
