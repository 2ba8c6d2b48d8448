/*
 * Unity component for one gallery tile. Its serialized references are assigned in the inspector.
 * Refresh copies a RefreshData snapshot into labels, tooltips, the preview, cloud status and
 * storage type. Awake turns pointer clicks and the details button into the base class's click and
 * info events. Hover state from SimpleHover decides whether the details button shows, both on each
 * Refresh and whenever hover changes.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Evvirel;
using ui6;
using ui5;

namespace CyteMex
{
    public sealed class ProjectGalleryGridItemView : ProjectGalleryItemBaseView
    {
        [Space]
        [SerializeField] private Area5 interactiveButton;
        [SerializeField] private GameObject projectLoadedFrame;
        [SerializeField] private StaticTooltip itemTooltip;

        [Space]
        [SerializeField] private SimpleHover hoverableBehaviour;

        [Header("Preview")]
        [SerializeField] private GridItemPreviewView previewView;

        [Header("Cloud status")]
        [SerializeField] private GameObject cloudStatusGroup;
        [SerializeField] private Image cloudStatusImage;
        [SerializeField] private Text cloudStatusLabel;

        [Header("Show details popup")]
        [SerializeField] private Button showDetailsButton;

        [Header("Item attributes")]
        [SerializeField] private Text titleLabel;
        [SerializeField] private Text descriptionLabel;

        [Space]
        [SerializeField] private Image storageTypeImage;
        [SerializeField] private StaticTooltip storageTypeTooltip;

        /// <summary>
        /// Snapshot built by ProjectGalleryGridItemPresenter. A null StorageType or CloudStatus is
        /// passed through to ProjectItemViewHelper unchanged.
        /// </summary>
        public struct RefreshData
        {
            public string Name;

            public string Description;

            public string ItemTooltip;

            public bool IsProjectLoaded;

            public bool IsPreviewLoaded;

            public Texture Preview;

            public ProjectItemHelperShared.StorageTypeEnum? StorageType;

            public ProjectItemHelperShared.CloudStatusEnum? CloudStatus;
        }

        public void Refresh(RefreshData data)
        {
            projectLoadedFrame.SetActive(data.IsProjectLoaded);

            titleLabel.text = data.Name;
            descriptionLabel.text = data.Description;
            itemTooltip.Text = data.ItemTooltip;

            // A Preview that is null or not a Texture2D reaches CreateSprite as null.
            Sprite previewSprite = (data.Preview as Texture2D).CreateSprite();
            previewView.Refresh(data.IsPreviewLoaded, previewSprite);

            // The status group is hidden when CloudStatus is null, but its color and label are
            // still assigned from the null value.
            cloudStatusGroup.SetActive(data.CloudStatus.HasValue);
            cloudStatusImage.color = ProjectItemViewHelper.GetCloudStatusColor(data.CloudStatus);
            cloudStatusLabel.text = ProjectItemViewHelper.GetCloudStatusTitle(data.CloudStatus);

            storageTypeImage.sprite = ProjectItemViewHelper.GetStorageTypeSprite(data.StorageType);
            storageTypeTooltip.Text = ProjectItemViewHelper.GetStorageTypeTooltip(data.StorageType);

            // Re-applies the current hover state, so a refresh does not reset the details button's
            // visibility.
            RefreshHidingElements(hoverableBehaviour.IsHover.Value);
        }

        private void RefreshHidingElements(bool isHover)
        {
            // Touch platforms have no hover, so the details button is always shown there.
            // Elsewhere it shows only while the pointer hovers the tile.
            showDetailsButton.gameObject.SetActive(isHover || UnityHelpersShared.TouchablePlatform);
        }

        protected override void Awake()
        {
            base.Awake();

            // A right click opens item info, and any other button counts as an ordinary click.
            interactiveButton.onPointerClickWasOccurred += (pointerData) =>
            {
                if (pointerData.button == PointerEventData.InputButton.Right)
                {
                    FireOnInfoClicked();
                }
                else
                {
                    FireOnClicked();
                }
            };

            showDetailsButton.onClick.AddListener(FireOnInfoClicked);

            hoverableBehaviour.IsHover.OnChanged += RefreshHidingElements;
        }
    }
}
