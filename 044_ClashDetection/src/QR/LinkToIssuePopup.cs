/*
 * Singleton popup that lets the user pick an A4 or sticker layout, then exports QR codes linking
 * to a list of issues as a PDF. Open checks the count, stores the issues and close callback, and
 * updates the texts. OK runs the callback, hides the popup and starts the export, while Cancel
 * only runs the callback and hides it. The export continues asynchronously and sends statistics
 * unless the user cancelled the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ClashDetection.GroupingPopupComponents;
using ui6;
using UnityEngine;
using vim;

namespace QR
{
    public sealed class LinkToIssuePopup : PopupBase, IGestureHandlerProvider
    {
        /// <summary>
        /// Upper limit on issues per export; Open rejects longer lists.
        /// </summary>
        private const int MaxIssuesCount = 1000;

        public static LinkToIssuePopup Instance => Singleton<LinkToIssuePopup>.Instance;
        protected override PopupBaseView baseView => view;
        public IGestureHandler2 uiBlockers => view.GestureHandler;

        [SerializeField] private LinkToIssuePopupView view;

        private IReadOnlyList<Marker> issues;
        private Action onClose;

        protected override void Awake()
        {
            base.Awake();

            // A4 is the default. Each toggle's click turns itself on and the other off, so the two
            // act as a pair of radio buttons.
            view.a4Toggle.SetState(true);

            view.a4Toggle.OnClick.AddListener(() =>
            {
                view.a4Toggle.SetState(true);
                view.stickerToggle.SetState(false);
            });

            view.stickerToggle.OnClick.AddListener(() =>
            {
                view.stickerToggle.SetState(true);
                view.a4Toggle.SetState(false);
            });

            iGUIHelper.RegisterUI5Msg(VisibleProp);
            iGUIHelper.RegisterUI5MsgForStampToolbars(VisibleProp);
        }

        public void Open(IReadOnlyList<Marker> issues, Action onClose = null)
        {
            // When you change count of issues
            // Please adapt all A4 and Sticker QR pdf layouts
            if (issues.Count > MaxIssuesCount)
            {
                // For too many issues the popup is hidden and an error naming the limit is shown;
                // issues and onClose keep their earlier values.
                SetIsActive(false);

                var template = StringExtensions.LocalizeString("QrCodePopup.TooMuchIssuesError");
                var message = string.Format(template, MaxIssuesCount.ToString());

                SingletonShared<IMessageBoxPopup>.Instance.ShowError(message);

                return;
            }

            this.onClose = onClose;
            this.issues = issues;

            RefreshMultipleTexts();
            SetIsActive(true);
        }

        /// <summary>
        /// onClose runs before the export starts. The export reads the toggles, so the layout
        /// chosen when OK was pressed is used.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            onClose?.Invoke();

            SetIsActive(false);
            CreateQRForIssues();
        }

        protected override void OnCloseWithCancelHandler()
        {
            onClose?.Invoke();

            SetIsActive(false);
        }

        /// <summary>
        /// One issue uses the singular header. Otherwise the count is formatted into the save
        /// button label, for example "5" for five issues.
        /// </summary>
        private void RefreshMultipleTexts()
        {
            if (issues.Count == 1)
            {
                view.header.text = UserText.QR_Generate_Single;
                view.saveButtonLabel.text = StringExtensions.LocalizeString("QrCodePopup.SaveToPdf");
            }
            else
            {
                view.header.text = UserText.QR_Generate_Multiple;
                var template = StringExtensions.LocalizeString("QrCodePopup.SaveToPdfMultiple");
                view.saveButtonLabel.text = string.Format(template, issues.Count.ToString());
            }
        }

        private void CreateQRForIssues()
        {
            DeepLinksManager.LinkType format;

            // Sticker is checked first; if neither toggle is on, an error is logged and nothing is
            // exported.
            if (view.stickerToggle.IsOn)
            {
                format = DeepLinksManager.LinkType.QrSticker;
            }
            else if (view.a4Toggle.IsOn)
            {
                format = DeepLinksManager.LinkType.QrA4;
            }
            else
            {
                Debug.LogError("Unsupported case");
                return;
            }

            QrPdfLayout.ILayout<Marker> layout = format == DeepLinksManager.LinkType.QrSticker ? QrPdfLayout.IssueSticker : QrPdfLayout.IssueA4;

            // Each issue is paired with its deep link in the chosen format. The list is built
            // once, and its count is reused for the statistics.
            var issuesWithLinks = issues
                .Select(marker => (marker, GenerateLink(marker, format)))
                .ToList();

            QrCodesPdfExportHandler.Export(issuesWithLinks, layout)
                .ContinueWith(task =>
                {
                    // A user-cancelled export sends no statistics; otherwise the result's IsOk
                    // sets the save-error flag.
                    if (task.Result.IsUserCancel)
                        return Task.CompletedTask;

                    bool isSaveError = !task.Result.IsOk;
                    return QrCodesHelper.SendStatisticsForGeneratingQr(
                        true, format.ToString(), issuesWithLinks.Count, isSaveError);
                }).HandleExceptions();
        }

        private static string GenerateLink(Marker marker, DeepLinksManager.LinkType format)
        {
            return DeepLinksManager.IssueTracker.BuildLinkToIssue(marker, format);
        }
    }
}
