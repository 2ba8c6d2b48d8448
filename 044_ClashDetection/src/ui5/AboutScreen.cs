/*
 * Fills the About screen with the version, build number, short revision hash and current year, and
 * wires its buttons to copy version text, open the platform's license list, view help or logs, and
 * ask the updater for a check. Refresh runs each time the view appears, so the year and the update
 * button are recomputed on every showing. The nested Controller follows FeaturesController screen
 * changes and minimizes or restores the singleton view, skipping changes that involve a message or
 * modal box.
 */
using config;
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using application.logic;

namespace ui5
{
    public sealed class AboutScreen : Screen5
    {
        [Header("3d connexion")]
        [SerializeField] private GameObject connexionGroup = null;
        [SerializeField] private ZText connexionInfoElement = null;

        [Header("PDF")]
        [SerializeField] private ZText pdfInfoElement = null;

        [Header("Evvirel")]
        [SerializeField] private ZText evvirelInfoElement = null;

        [SerializeField] private Area5 closeElement = null;
        [SerializeField] private Area5 copyToClipBoardElement = null;
        [SerializeField] private Area5 thirdPartyLicensesElement = null;

        [Space]
        [SerializeField] private Area5 checkForUpdateElement = null;
        [SerializeField] private Area5 viewHelpElement = null;
        [SerializeField] private Area5 viewLogsElement = null;

        private void Refresh()
        {
            string shortHash;
            string hash = RevisionHolder.revisionHash;
            if (string.IsNullOrEmpty(hash))
            {
                shortHash = "xxxxxxxxx";
            }
            else
            {
                // A 40-character hash shows as its first nine characters; one of nine or fewer
                // shows whole, and a null or empty one shows the nine-x placeholder.
                shortHash = hash.Length > 9 ? hash.Substring(0, 9) : RevisionHolder.revisionHash;
            }

            int year = DateTime.Today.Year;
            evvirelInfoElement.text =
                string.Format(
                    UserText.EvvirelVersionCopyright,
                    UserText.versionShort,
                    RevisionHolder.revisionN,
                    shortHash,
                    year);
            connexionInfoElement.text = string.Format(UserText.ThreeDconnexionCopyright, year);
            pdfInfoElement.text = string.Format(UserText.PoweredByMuPdfCopyright, year);

            var isMac = (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer);
            var isWin = (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer);
            // & binds tighter than &&, so this reads (!IsBinaryConsolidated & isWin) &&
            // HasUpdaterExe(): the updater file is looked up only on Windows, editor or player,
            // when the binary is not consolidated.
            var isUpdaterExeAvailable = !StartupSettings.IsBinaryConsolidated & isWin && Updater.HasUpdaterExe();
            // The device group shows on macOS and Windows, editor or player, and hides elsewhere.
            connexionGroup.SetActive(isMac | isWin);
            checkForUpdateElement.gameObject.SetActive(isUpdaterExeAvailable);
        }

        protected override void ViewDidAppear()
        {
            Refresh();
        }

        protected override void Awake()
        {
            base.Awake();
            // Assigned after base.Awake returns, so it is false from here on whatever the base
            // set.
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            closeElement.onPointerClickWasOccurred += _ =>
            {
                Singleton<FeaturesController>.Instance.RevertState(true);
            };

            copyToClipBoardElement.onPointerClickWasOccurred += _ =>
            {
                HandleCopyBaseVersionToClipBoard();
            };

            // A single click copies the short version line, a double click the extended version
            // info.
            copyToClipBoardElement.onPointerDoubleClickWasOccurred += _ =>
            {
                HandleCopyExtendedVersionToClipBoard();
            };

            thirdPartyLicensesElement.onPointerClickWasOccurred += _ =>
            {
                HandleShowThirdPartyLicenses();
            };

            viewHelpElement.onPointerClickWasOccurred += _ =>
            {
                aux.UnityHelpersShared.ViewHelp();
            };

            checkForUpdateElement.onPointerClickWasOccurred += _ =>
            {
                HandleCheckForUpdatesClick();
            };

            viewLogsElement.onPointerClickWasOccurred += _ =>
            {
                aux.UnityHelpersShared.ViewLogs();
            };
            // Decided once here, not in Refresh, so it stays fixed while the screen lives.
            viewLogsElement.gameObject.SetActive(TypeHelperShared.IsLogsButtonEnabled);
        }

        private static void HandleCheckForUpdatesClick()
        {
            Singleton<Updater>.Instance.UserRequestsCheckUpdate();
        }

        private static void HandleCopyExtendedVersionToClipBoard()
        {
            ClipboardHelper.CopyTextToClipboard(PlatformHelperShared.GetExtendedVersionInfo());
        }

        private static void HandleCopyBaseVersionToClipBoard()
        {
            // Unlike the label, this carries the full hash: "Version <short> / build <n> / hash
            // <full hash>".
            ClipboardHelper.CopyTextToClipboard("Version " + UserText.versionShort + " / build " + RevisionHolder.revisionN + " / hash " + RevisionHolder.revisionHash);
        }

        private static void HandleShowThirdPartyLicenses()
        {
            UnityHelpersShared.OpenURL(GetThirdPartyLicensesUrl());
        }

        private static string GetThirdPartyLicensesUrl()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                    return "https://github.com/evvirel/licenses/tree/master/Mac";

                case RuntimePlatform.IPhonePlayer:
                    return "https://github.com/evvirel/licenses/tree/master/iOS";

                case RuntimePlatform.Android:
                    return "https://github.com/evvirel/licenses/tree/master/Android";

                // Every other platform, including the macOS editor, gets the Windows list.
                default:
                    return "https://github.com/evvirel/licenses/tree/master/Windows";
            }
        }

        /// <summary>
        /// The screen ignores transitions itself; the nested Controller's static handler sets
        /// IsMinimized.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            
        }

        // singleton
        public sealed class Controller
        {
            public static AboutScreen View => Singleton<AboutScreen>.Instance;
            public static bool IsViewInstantiated => Singleton<AboutScreen>.IsInstantiated();

            public Controller()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            }

            /// <summary>
            /// Unsubscribes only while FeaturesController still has an instance.
            /// </summary>
            ~Controller()
            {
                if (Singleton<FeaturesController>.Instance != null)
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                }
            }

            private static void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                // Transitions from or to a message or modal box are ignored, so a dialog opened
                // over the About screen neither minimizes nor restores it.
                if (from == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MODAL_BOX)
                {
                    return;
                }
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                {
                    return;
                }

                // Entering the About screen restores the view; any other screen minimizes it, but
                // only once it exists, so other transitions never reach
                // Singleton<AboutScreen>.Instance before the screen was created.
                if (to == ScreensEnum.ABOUT_SCREEN)
                {
                    View.IsMinimized = false;
                }
                else if (IsViewInstantiated)
                {
                    View.IsMinimized = true;
                }
            }
        }
    }
}
