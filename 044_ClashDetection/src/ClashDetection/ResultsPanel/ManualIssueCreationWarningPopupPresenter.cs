/*
 * Shows a one-button warning about manual issue creation, at most once per day and never again
 * after the user ticks the remember box. A nested Model keeps the last shown day and that choice
 * in PlayerPrefs. It is loaded in the constructor, updated and saved after each dialog closes, and
 * wiped by ClearData. TryShowPopup picks the single or multiple texts, localizes them and starts
 * the asynchronous dialog without waiting for it.
 */
using System;
using UnityEngine;
using vim.AppOp;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class ManualIssueCreationWarningPopupPresenter
    {
        private class Model
        {
            /// <summary>
            /// PlayerPrefs keys for the remembered choice and the last shown day.
            /// </summary>
            private const string REMEMBER_CHOICE_SAVEKEY = "ClashDetection.ManualIssueCreationWarning.RememberChoice.SaveKey";
            private const string DATETIME_SAVEKEY = "ClashDetection.ManualIssueCreationWarning.SaveKey";

            private DateTime lastShownDay;

            public bool DontShowAgain { get; private set; }
            public bool ShownToday { get; private set; }

            public void SetDontShowAgain(bool value) => DontShowAgain = value;

            public void SetWasShownToday()
            {
                lastShownDay = DateTime.Today;
                ShownToday = true;
            }

            public void Load()
            {
                LoadDate();
                LoadDontShowState();
            }

            public void Save()
            {
                SaveDate();
                SaveDontShowState();
            }

            /// <summary>
            /// Resets the in-memory state as well as deleting both keys, so the popup can show
            /// again at once.
            /// </summary>
            public void Clear()
            {
                lastShownDay = DateTime.MinValue;
                DontShowAgain = false;
                ShownToday = false;

                ClearPlayerPrefs();
            }

            /// <summary>
            /// The choice is stored as 1 or 0; any value other than 1 reads as false.
            /// </summary>
            private void LoadDontShowState() => DontShowAgain = (PlayerPrefs.GetInt(REMEMBER_CHOICE_SAVEKEY, 0) == 1);

            private void LoadDate()
            {
                // A missing key yields the null default, leaving lastShownDay and ShownToday
                // unchanged.
                var savedValue = PlayerPrefs.GetString(DATETIME_SAVEKEY, null);
                if (savedValue == null)
                {
                    return;
                }

                // Parsing uses the invariant culture, as SaveDate does, so the stored text reads
                // back the same under any user locale. ShownToday is true only when the parsed
                // value equals today's midnight, which is what SetWasShownToday stores.
                if (DateTime.TryParse(savedValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
                {
                    lastShownDay = parsedDate;
                    ShownToday = (parsedDate == DateTime.Today);
                }
            }

            private void SaveDontShowState() => PlayerPrefs.SetInt(REMEMBER_CHOICE_SAVEKEY, DontShowAgain ? 1 : 0);

            private void SaveDate()
            {
                var value = lastShownDay.ToString(System.Globalization.CultureInfo.InvariantCulture);
                PlayerPrefs.SetString(DATETIME_SAVEKEY, value);
            }

            private void ClearPlayerPrefs()
            {
                PlayerPrefs.DeleteKey(REMEMBER_CHOICE_SAVEKEY);
                PlayerPrefs.DeleteKey(DATETIME_SAVEKEY);
            }
        }

        /// <summary>
        /// Localization keys passed through LocalizeString.
        /// </summary>
        private const string SINGLE_TITLE = "ClashDetection.ManualIssueCreationWarning.Single.Title";
        private const string MULTIPLE_TITLE = "ClashDetection.ManualIssueCreationWarning.Multiple.Title";
        private const string SINGLE_TEXT = "ClashDetection.ManualIssueCreationWarning.Single.Content";
        private const string MULTIPLE_TEXT = "ClashDetection.ManualIssueCreationWarning.Multiple.Content";
        private const string REMEMBER_CHOICE_CAPTION = "ClashDetection.ManualIssueCreationWarning.DontShowAgain";

        private Model model;

        private IMessageBoxWithRememberedChoiceAsync msgBox;

        public ManualIssueCreationWarningPopupPresenter(IMessageBoxWithRememberedChoiceAsync msgBox)
        {
            this.msgBox = msgBox;

            model = new Model();
            model.Load();
        }

        public void TryShowPopup(bool singleClash)
        {
            if (!CanShowPopup())
            {
                return;
            }
            
            var title = SINGLE_TITLE;
            var content = SINGLE_TEXT;
            if (!singleClash)
            {
                title = MULTIPLE_TITLE;
                content = MULTIPLE_TEXT;
            }

            Show(title.LocalizeString(), content.LocalizeString());
        }

        /// <summary>
        /// Because this is async void, callers do not wait, and the model is updated only once the
        /// message box returns.
        /// </summary>
        private async void Show(string title, string content)
        {
            var interruptionParams = new InterruptionViewParams()
            {
                iconType = IconTypeEnum.ICON_INFO,
                WindowTitle = title,
                DecisionTitle1 = "OK".LocalizeString(),
                DecisionHotkey1 = KeyCodeEnum.KEY_ENTER
            };
            var rememberedChoiceParams = new IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams()
            {
                RememberChoiceTitle = REMEMBER_CHOICE_CAPTION.LocalizeString(),
                RememberChoiceDefaultState = false
            };

            // Only the remember-choice flag is used; the decision result is discarded.
            var (_, dontShowAgain) = await msgBox.ShowMessageAsync(content, interruptionParams, rememberedChoiceParams);

            // Marking today and saving after every close makes any later TryShowPopup that day
            // return without showing.
            model.SetWasShownToday();
            model.SetDontShowAgain(dontShowAgain);
            model.Save();
        }

        public void ClearData() => model.Clear();

        private bool CanShowPopup() => !model.ShownToday && !model.DontShowAgain;
    }
}
