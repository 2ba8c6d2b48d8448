/*
 * Drives the popup that turns a selection of model entities into deep links, either copied as one
 * URL or exported as a PDF of QR codes in A4 or sticker layout. Open stores the entity list,
 * adapts the labels and the visible camera options to a single or a multiple selection, and picks
 * a default camera mode. The toggles wired in Awake then hold the user's choices. On OK,
 * CreateQrForEntities builds one link per entity through GetLinkData, which reads those toggles
 * and computes camera data, then hands the links to the PDF exporter and reports statistics. Open
 * must run before CopyLink or the OK handler, because both read the stored entity list.
 */
using ClashDetection.GroupingPopupComponents;
using static DeepLinksManager.ObjectCommand;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using static ralveto.Project.Props5;
using aux;
using static aux.UnityHelpersShared;
using amazon.lib;
using ActionType = vim.StatActionType;
using CameraType = DeepLinksManager.ObjectCommand.CameraType;
using LinkType = DeepLinksManager.LinkType;
using amazon;
using Newtonsoft.Json;
using QRCoder;

namespace QR
{
    public sealed class LinkToObjectPopup : PopupBase
    {
        public static LinkToObjectPopup Instance => Singleton<LinkToObjectPopup>.Instance;

        /// <summary>
        /// Upper bound on entities per popup. Open refuses larger lists, shows a localized error
        /// containing this number, and leaves the popup inactive.
        /// </summary>
        private const int MaxEntityCount = 1000;

        [SerializeField]
        LinkToObjectPopupView view;

        /// <summary>
        /// Set only by Open and read by every other handler, so it stays null until the first
        /// accepted Open.
        /// </summary>
        List<EntityID> entities;

        protected sealed override PopupBaseView baseView => view;

        /// <summary>
        /// Takes the first camera option whose toggle is on. SelectCameraType turns on only the
        /// toggles matching one type, and First throws if no toggle is on.
        /// </summary>
        CameraType SelectedCameraType => view.objectViewOptions.First(x => x.toggle.IsOn).type;

        protected override void Awake()
        {
            base.Awake();
            view.copyLinkBtn.onClick.AddListener(CopyLink);
            // The select and properties toggles flip on each click, unlike the paper format and
            // camera toggles below, which only switch on when clicked.
            view.selectObjectToggle.OnClick.AddListener(() => view.selectObjectToggle.Toggle());
            view.openPropertiesToggle.OnClick.AddListener(() => view.openPropertiesToggle.Toggle());
            // Opening properties after a scan depends on selecting the object. Turning selection
            // off also clears and locks the properties toggle, while turning it on only unlocks it
            // and keeps its state.
            view.selectObjectToggle.IsOn.OnChanged += (value) =>
            {
                if (value)
                {
                    view.openPropertiesToggle.SetInteractable(true);
                    return;
                }

                view.openPropertiesToggle.SetState(false);
                view.openPropertiesToggle.SetInteractable(false);
            };

            // A4 and sticker act as a radio pair: each click turns the clicked toggle on and the
            // other off, and A4 starts selected.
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

            // Copies the option's type into a local so each listener selects its own camera mode.
            // SelectCameraType then makes the group behave as a radio set.
            foreach (var optionView in view.objectViewOptions)
            {
                var cameraType = optionView.type;
                optionView.toggle.OnClick.AddListener(() => SelectCameraType(cameraType));
            }
            iGUIHelper.RegisterUI5Msg(VisibleProp);
            iGUIHelper.RegisterUI5MsgForStampToolbars(VisibleProp);
        }

        public void Open(List<EntityID> entities)
        {
            const int maxEntityCount = MaxEntityCount;
            // Example: 1001 entities hide the popup and format the localized message with "1000".
            // The list is not stored.
            if (entities.Count > maxEntityCount)
            {
                SetIsActive(false);
                var text = StringExtensions.LocalizeString("QrCodePopup.TooMuchObjectsError");
                text = string.Format(text, maxEntityCount.ToString());
                aux.SingletonShared<IMessageBoxPopup>.Instance.ShowError(text);
                return;
            }

            this.entities = entities;
            RefreshMultipleTexts();

            var isSingleEntity = entities.Count == 1;
            // The copy button appears only for one entity, matching CopyLink, which does nothing
            // for any other count.
            view.copyLinkBtn.gameObject.SetActive(isSingleEntity);

            // Each Open resets the post-scan options: select the object on, open properties off.
            view.selectObjectToggle.SetState(true);
            view.openPropertiesToggle.SetState(false);
            // A single selection offers the current view but not the inside camera; a multiple
            // selection offers the reverse. Options of other types keep their visibility.
            foreach (var optionView in view.objectViewOptions)
            {
                switch (optionView.type)
                {
                    case CameraType.PutCameraInside:
                        optionView.toggle.gameObject.SetActive(!isSingleEntity);
                        break;

                    case CameraType.CurrentView:
                        optionView.toggle.gameObject.SetActive(isSingleEntity);
                        break;
                }
            }

            // The default follows the same split: a single entity starts on its current view and a
            // list starts on focusing each object.
            var defaultCameraType = isSingleEntity ? CameraType.CurrentView : CameraType.FocusOnObject;
            SelectCameraType(defaultCameraType);
            SetIsActive(true);
        }

        protected sealed override void RefreshHeight()
        {
            view.RefreshHeight();
        }

        protected sealed override void OnCloseWithOkHandler()
        {
            // Hides the popup first. The toggles keep their values, and CreateQrForEntities still
            // reads them.
            SetIsActive(false);

            CreateQrForEntities();
        }

        protected sealed override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
        }

        private void RefreshMultipleTexts()
        {
            // The header, focus label and save button switch between singular and plural wording.
            // The plural save label gets the count, so 5 objects format the localized string with
            // "5".
            if (entities.Count == 1)
            {
                view.header.text = UserText.QR_Generate_Single;
                view.focusOnObjectLabel.text = StringExtensions.LocalizeString("QrCodePopup.Object.FocusOnObject");
                view.saveButtonLabel.text = StringExtensions.LocalizeString("QrCodePopup.SaveToPdf");
            }
            else
            {
                view.header.text = UserText.QR_Generate_Multiple;
                view.focusOnObjectLabel.text = StringExtensions.LocalizeString("QrCodePopup.MultipleObjects.Focus");
                var saveButtonLabelText = StringExtensions.LocalizeString("QrCodePopup.SaveToPdfMultiple");
                view.saveButtonLabel.text = string.Format(saveButtonLabelText, entities.Count.ToString());
            }
        }

        private void SelectCameraType(CameraType type)
        {
            foreach (var optionView in view.objectViewOptions)
            {
                optionView.toggle.SetState(optionView.type == type);
            }
        }

        /// <summary>
        /// Builds a URL-type link for the single entity with the current toggle choices and puts it
        /// on the clipboard. With any other count nothing happens.
        /// </summary>
        private void CopyLink()
        {
            if (entities.Count == 1)
            {
                var entityID = entities.First();

                var linkData = GetLinkData(entityID, LinkType.Url);
                var linkText = DeepLinksManager.Object.BuildLinkToEntity(entityID, ref linkData);
                ClipboardHelper.CopyTextToClipboard(linkText);
            }
        }

        private void CreateQrForEntities()
        {
            LinkType format;

            var entitiesForQr = new List<(EntityID id, string link)>(entities.Count);

            var scene = SceneBuilder.Handle;
            var cameraType = SelectedCameraType;
            // For the current view, camera data is captured once before the loop, so every
            // entity's link shares the same viewpoint. Otherwise it stays null and GetLinkData
            // computes a camera per entity.
            var forceCameraData = cameraType is CameraType.CurrentView
                ? (CameraData?) new CameraData(scene.project, UnityHelpersShared.CameraTransform)
                : null;
            // The sticker toggle wins if both are on. With neither on, the error is logged and no
            // export starts.
            if (view.stickerToggle.IsOn)
            {
                format = LinkType.QrSticker;
            }
            else if (view.a4Toggle.IsOn)
            {
                format = LinkType.QrA4;
            }
            else
            {
                Debug.LogError("Unsupported case");
                return;
            }

            // One link per entity, in list order, paired with its ID for the exporter.
            foreach (var entity in entities)
            {
                var linkData = GetLinkData(entity, format, forceCameraData);
                var link = DeepLinksManager.Object.BuildLinkToEntity(entity, ref linkData);

                entitiesForQr.Add((entity, link));
            }

            var layout = format is LinkType.QrSticker ? QrPdfLayout.ObjectSticker : QrPdfLayout.ObjectA4;
            // The continuation runs after the export ends. A user cancel sends no statistics;
            // otherwise a failed result is reported as an error, together with the camera mode and
            // the post-scan options. The toggles are read when the export finishes, not when OK
            // was pressed.
            QrCodesPdfExportHandler.Export(entitiesForQr, layout).ContinueWith(task =>
            {
                if (task.Result.IsUserCancel)
                    return Task.CompletedTask;
                    
                var hasError = !task.Result.IsOk;
                var optionStrings = new List<string>() { cameraType.ToString() };
                if (view.selectObjectToggle.IsOn.Value)
                {
                    optionStrings.Add("selectObjectAfterReadingQr");
                }

                if (view.openPropertiesToggle.IsOn.Value)
                {
                    optionStrings.Add("openPropertiesAfterReadingQr");
                }

                // The false marks the target as an object rather than an issue in the statistics.
                return QrCodesHelper.SendStatisticsForGeneratingQr(false, format.ToString(), entitiesForQr.Count,
                    hasError, optionStrings);
            }).HandleExceptions();
        }

        /// <summary>
        /// Combines the current toggle states with camera data into link data. A camera passed in
        /// is used as is; otherwise one is computed from the selected mode: inside the object's
        /// bounds, the best focus position from the tree model, or the live camera transform. The
        /// camera mode recorded in the result is always the selected one, even when the caller
        /// supplied the camera data.
        /// </summary>
        private LinkData GetLinkData(
            EntityID entityID,
            LinkType linkType,
            CameraData? cameraData = null)
        {
            var selectOnLoad = view.selectObjectToggle.IsOn.Value;
            var openPropertiesOnLoad = view.openPropertiesToggle.IsOn.Value;
            var camType = SelectedCameraType;
            var scene = SceneBuilder.Handle;
            var treeModel = scene.TreeModel;
            // The inside mode can leave cameraData null when the entity has no bounding box, and
            // the link data is then built without a camera.
            if (!cameraData.HasValue)
            {
                switch (camType)
                {
                    case CameraType.PutCameraInside:
                        cameraData = GetInsideCameraData(treeModel, scene.project, entityID);
                        break;

                    case CameraType.FocusOnObject:
                        var focusedCam = CameraFocusOnObjectShared.GetBestCameraPosition(treeModel, entityID);
                        cameraData = new CameraData(scene.project, focusedCam.cameraPos, focusedCam.cameraDir);
                        break;

                    case CameraType.CurrentView:
                        cameraData = GetCurrentViewCameraData(scene.project);
                        break;
                }
            }

            return new LinkData(linkType, camType, selectOnLoad, openPropertiesOnLoad, cameraData);
        }

        private static CameraData GetCurrentViewCameraData(ralveto.Project project) =>
            new CameraData(project, UnityHelpersShared.CameraTransform);

        /// <summary>
        /// Asks the tree model for the entity's box as a center and a size, then places the camera
        /// at half their sum, looking along positive x. Returns null when the tree model reports no
        /// box.
        /// </summary>
        private CameraData? GetInsideCameraData(SceneBuilder.ITreeModel treeModel, ralveto.Project project, EntityID targetID)
        {
            var centerLocalUnit = default(Vector3);
            var sizeLocalUnit = default(Vector3);
            if (treeModel.GetAABB(targetID, out centerLocalUnit, out sizeLocalUnit, false))
            {
                var cameraPos = 0.5f * (centerLocalUnit + sizeLocalUnit);
                var cameraDir = Vector3.right;
                return new CameraData(project, cameraPos, cameraDir);
            }

            return null;
        }
    }
}
