/*
 * Unity view for the name cell of a gallery row. It draws the file or folder icon, the extension
 * badge and the name, plus a selected or idle background, a status icon for item flags and a
 * multiselect toggle, and it turns button clicks into events. The listeners are attached in Start,
 * so clicks reach the events only after Unity has started the object. Init fills the per-item
 * content once and sets IsInitialized, while Refresh restyles for the current state and width and
 * may run many times. BeforeRelease clears IsInitialized, so a pooled instance reused for another
 * item gets Init again from its presenter.
 */
using System;
using aux;
using cde.multioperations;
using cde.util;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace cde.maingallery
{
    public class MainGalleryNameItem : BaseView5, IClickable, IDoubleClickable
    {
        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action OnDoubleShiftClick;
        public event Action OnMultiselectClick;
        public event Action OnMultiselectShiftClick;

        /// <summary>
        /// Read off the prefab by MainGalleryNamePresenter and passed to its base as the row
        /// height.
        /// </summary>
        [SerializeField]
        public float height;

        [SerializeField]
        private Image bgImage;

        [SerializeField]
        private Image fileIconImage;

        [SerializeField]
        private ZText fileExtensionLabel;

        [SerializeField]
        private ZText fileNameLabel;

        [SerializeField]
        private Image specialModeImage;

        [SerializeField]
        private DoubleClickButton thisDCBtn;

        [SerializeField]
        private ButtonToggle5 multiselectTgl;

        [SerializeField]
        private Image multiSelectTglIcon;

        [SerializeField]
        private Image specialModeIcon;

        [Header("Configurations")]
        [SerializeField]
        private BackgroundColors backgroundColors;
        [SerializeField]
        private SpecialModeSprites specialModeSprites;
        [SerializeField]
        private MultiOpSelectionSprites multiOpSelectionSprites;
        /// <summary>
        /// The presenter calls Init only while this is false, so per-item content is not rebuilt on
        /// every refresh.
        /// </summary>
        public bool IsInitialized { get; private set; }

        private void Start()
        {
            thisDCBtn.onClick.AddListener(HandleClick);
            thisDCBtn.onDoubleClick.AddListener(HandleDoubleClick);
            multiselectTgl.clickCallback += MultiselectTgl_clickCallback;
        }

        public void Init(bool isFolder, string name, string extension)
        {
            var dataHolder = Singleton<SerializedDataHolder>.Instance;

            if (isFolder)
            {
                // Each Init call creates a new sprite from the shared folder texture and tints it
                // with the folder color.
                fileIconImage.sprite = TextureHelper.CreateSprite(dataHolder.folderTexture);
                fileIconImage.color = dataHolder.folderColor;
                fileExtensionLabel.text = string.Empty;
            }
            else
            {
                // The icon, its color, the short extension text and the extension color are all
                // looked up by extension at the 60x60 icon size.
                FullFileColorData newSpriteAndColor = dataHolder.filesColors.GetFullData(
                    extension, SerializedDataHolder.IconResolutions.icon60_x_60);

                fileIconImage.sprite = TextureHelper.CreateSprite(newSpriteAndColor.icon);
                fileIconImage.color = newSpriteAndColor.iconColor;
                fileExtensionLabel.text = newSpriteAndColor.shortExtString.ToUpper();
                fileExtensionLabel.color = newSpriteAndColor.extColor;
            }

            fileNameLabel.text = name;
            IsInitialized = true;
        }

        public void Refresh(CDEItemFlags itemFlags, bool isSelected, MultiSelectData multiSelectData, float width)
        {
            bgImage.color = isSelected ? backgroundColors.selected : backgroundColors.idle;

            // The status icon shows whenever any flag is set. If both Has2DSheet and
            // AvailableOffline are set, the sheet sprite wins. If only some other flag is set, the
            // icon keeps the sprite it already has.
            specialModeIcon.gameObject.SetActive((itemFlags != CDEItemFlags.NONE));
            if ((itemFlags & CDEItemFlags.Has2DSheet) != 0)
            {
                specialModeIcon.sprite = specialModeSprites.convertedToSheet;
            }
            else if ((itemFlags & CDEItemFlags.AvailableOffline) != 0)
            {
                specialModeIcon.sprite = specialModeSprites.availableOffline;
            }

            // MAO operations get their own toggle sprite, and every other type, None included,
            // gets the regular one.
            if (multiSelectData.opType == MultiOperationType.MAO)
            {
                multiSelectTglIcon.sprite = multiOpSelectionSprites.mao;
            }
            else
            {
                multiSelectTglIcon.sprite = multiOpSelectionSprites.regular;
            }
            // The toggle is hidden when no multi-operation is active. It shows as on only if the
            // item is both selectable and selected, and it accepts clicks only if the item is both
            // selectable and interactable.
            multiselectTgl.gameObject.SetActive(multiSelectData.opType != MultiOperationType.None);
            multiselectTgl.SetState((multiSelectData.IsSelectable && multiSelectData.IsSelected));
            multiselectTgl.SetInteractable((multiSelectData.IsSelectable && multiSelectData.IsInteractable));

            // The width is applied along the horizontal axis, keeping the current anchors.
            thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        public override void BeforeRelease()
        {
            IsInitialized = false;
        }

        private void HandleClick()
        {
            OnClick?.Invoke();
        }

        private void HandleDoubleClick()
        {
            // The Shift state at the moment of the double click picks exactly one of the two
            // events.
            if (InputHelper.IsAnyShiftPressed)
            {
                OnDoubleShiftClick?.Invoke();
                return;
            }
            OnDoubleClick?.Invoke();
        }
        
        private void MultiselectTgl_clickCallback()
        {
            // Same Shift split for the toggle: a Shift-click asks for range selection, and a plain
            // click asks for a single-item toggle.
            if (InputHelper.IsAnyShiftPressed)
            {
                OnMultiselectShiftClick?.Invoke();
                return;
            }
            OnMultiselectClick?.Invoke();
        }

        [Serializable]
        private class BackgroundColors
        {
            [SerializeField]
            public Color idle;
            [SerializeField]
            public Color selected;
        }

        [Serializable]
        private class SpecialModeSprites
        {
            [SerializeField]
            public Sprite availableOffline;
            [SerializeField]
            public Sprite convertedToSheet;
        }
        
        [Serializable]
        private class MultiOpSelectionSprites
        {
            [SerializeField]
            public Sprite regular;
            [SerializeField]
            public Sprite mao;
        }
    }
}
