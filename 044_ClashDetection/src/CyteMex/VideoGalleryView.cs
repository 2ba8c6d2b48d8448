/*
 * Unity UI for the video gallery: it shows or hides its canvas, lays item presenters out in rows
 * that fit the scroll viewport, and turns button, dropdown and Escape-key input into events for
 * VideoGalleryController. It keeps no item data of its own. SetPresenters wraps the controller's
 * presenter list in a RowHolder linked to the list builder, and RefreshElementPositions lays it
 * out again after filter, sort or size changes. Awake builds the sort dropdown and registers
 * hotkeys, and Start wires the buttons and the language-change refresh.
 */
using static ralveto.Project;
using System;
using aux;
using ui;
using ui7;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using input2;
using Localization;
using static aux.UnityHelpersShared;

namespace CyteMex
{
    public sealed class VideoGalleryView : UIBehaviour, IToggleConsumer, IConsumer
    {
        /// <summary>
        /// Passed as padding and minimum item spacing to the calculator that spaces items evenly
        /// across each row.
        /// </summary>
        const int GRID_HORIZONTAL_PADDING = 8;
        const int GRID_MIN_HORIZONTAL_ITEM_SPACE = 0;

        [Header("Common")]
        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform contentGroup;
        [SerializeField] private Text titleLabel;

        [Space]
        [SerializeField] private GameObject defaultSubToolbar;
        [SerializeField] private GameObject selectSubToolbar;

        [Space]
        [SerializeField] private Button toSelectModeButton;
        [SerializeField] private Button approveDeleteButton;
        [SerializeField] private Button cancelDeleteButton;

        [Space]
        [SerializeField] private Button closeButton;

        [SerializeField] private ContextMenuDropdownListElement7 dropdownItemPrefab;

        [Header("Dropdowns")]
        [SerializeField] private DropdownToggle7 sortByToggleButton;
        [SerializeField] private DropdownList7 commonDropdownList;

        [Space]
        [SerializeField] private ui6.SimpleFilterViewImpl6 searchField;

        [Header("Collection")]
        [SerializeField]
        private ui6.CustomHeightListBuilder5 listBuilder;
        [SerializeField]
        private VideoItemGridView itemItemGridViewPrefab;

        [Space]
        [SerializeField] private LoadingBarAnimation indicatorAnimation;

        [Space]
        [SerializeField] private Text emptyCollectionLabel;

        /// <summary>
        /// Offers Recent (Default) and ByName; a submitted choice raises OnSortByChanged.
        /// </summary>
        private Dropdown7WithResizableList<VideoGalleryController.SortingTypeEnum, DropdownList7ItemPresenterWithPreferredWidth<VideoGalleryController.SortingTypeEnum>> sortByDropdown;
        private ui6.RowHolder<IGalleryItemPresenter<Track>> elementHolder;
        /// <summary>
        /// Binds Escape to the close button and is read through the IConsumer members.
        /// </summary>
        private IEnumerable<TriggerData> hotkeys;

        public event Action<bool> OnSelectModeChanged;
        public event Action OnDeleteClicked;

        /// <summary>
        /// Visibility follows the canvas; showing relabels texts, and hiding disposes the row
        /// holder, which SetPresenters replaces with a new one.
        /// </summary>
        public bool IsVisible
        {
            get => canvas.enabled;
            set
            {
                canvas.enabled = value;
                listBuilder.IsActive = value;
                if (value)
                {
                    RefreshLocalization();
                }
                else
                {
                    elementHolder?.Dispose();
                }
            }
        }

        public ui6.SimpleFilterViewImpl6 SearchView => searchField;

        public VideoItemGridView ItemGridViewPrefab => itemItemGridViewPrefab;
        /// <summary>
        /// Passed to RearrangeCollection so rows are laid out for the current viewport width.
        /// </summary>
        private float GridViewWidth => listBuilder.scrollView.viewport.rect.width;

        protected override void Awake()
        {
            base.Awake();

            sortByDropdown = InitializeSortByDropdown();
            InitializeHotkeys();
        }

        protected override void Start()
        {
            base.Start();

            // Select mode is entered by toSelectModeButton and left by cancelDeleteButton, both
            // through OnSelectModeChanged.
            toSelectModeButton.onClick.AddListener(() => OnSelectModeChanged?.Invoke(true));
            closeButton.onClick.AddListener(() => OnCloseButtonClicked?.Invoke());
            approveDeleteButton.onClick.AddListener(() => OnDeleteClicked?.Invoke());
            cancelDeleteButton.onClick.AddListener(() => OnSelectModeChanged?.Invoke(false));
            SettingsService.Instance.CurrentSettings.CurrentLanguage.OnChanged += _ => RefreshLocalization();
        }

        private Dropdown7WithResizableList<VideoGalleryController.SortingTypeEnum, DropdownList7ItemPresenterWithPreferredWidth<VideoGalleryController.SortingTypeEnum>> InitializeSortByDropdown()
        {
            var dropDown = new Dropdown7WithResizableList<VideoGalleryController.SortingTypeEnum, DropdownList7ItemPresenterWithPreferredWidth<VideoGalleryController.SortingTypeEnum>>(sortByToggleButton, commonDropdownList, null, -1, -10);
            // Submitted choices go to the controller, which saves them and calls RefreshToolbar
            // back.
            dropDown.Submitted += value => OnSortByChanged?.Invoke(value);

            var values = new List<VideoGalleryController.SortingTypeEnum>() {
                VideoGalleryController.SortingTypeEnum.Default,
                VideoGalleryController.SortingTypeEnum.ByName
            };
            dropDown.Initialize(values, data =>
            {
                return new DropdownList7ItemPresenterWithPreferredWidth<VideoGalleryController.SortingTypeEnum>(data, value =>
                {
                    // Labels reuse the project gallery's sort keys; any other value gets null.
                    return value switch
                    {
                        VideoGalleryController.SortingTypeEnum.Default => "Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.Recent".LocalizeString(),
                        VideoGalleryController.SortingTypeEnum.ByName => "Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.ByName".LocalizeString(),
                        _ => null,
                    };
                }, dropdownItemPrefab, HelperV5.UIElementHeight);
            }, VideoGalleryController.SortingTypeEnum.Default);
            return dropDown;
        }

        public event Action<VideoGalleryController.SortingTypeEnum> OnSortByChanged;
        public void RefreshToolbar(VideoGalleryController.SortingTypeEnum value)
        {
            // Keeps the dropdown in step with a sort set from code, such as the one restored from
            // PlayerPrefs.
            sortByDropdown.Toggle(value);
        }

        public void RefreshToolbar(VideoGalleryController.ToolbarStateEnum toolbarState)
        {
            // Only one sub-toolbar is active at a time, since the two states exclude each other.
            defaultSubToolbar.SetActive(toolbarState == VideoGalleryController.ToolbarStateEnum.Default);
            selectSubToolbar.SetActive(toolbarState == VideoGalleryController.ToolbarStateEnum.SelectMode);
        }

        public void RefreshSelectionToolbar(int selectedCount)
        {
            // With nothing selected the delete button is passive.
            UIHelperShared.SetPassive(approveDeleteButton, selectedCount == 0);
        }

        public event Action OnCloseButtonClicked;

        public void RefreshActivityIndicator(bool isIndicatorVisible)
        {
            if(isIndicatorVisible)
            {
                indicatorAnimation.StartAnimation();
            }
            else
            {
                indicatorAnimation.StopAnimation();
            }
        }

        private void RefreshEmptyMessage()
        {
            // Shows text only when the holder's Count is 0: if ItemsCount is also 0 it reports no
            // tracks, unless the loading indicator object is active; otherwise it reports no
            // matches. A null holder leaves the label empty.
            emptyCollectionLabel.text = elementHolder?.Count == 0
                ? elementHolder.ItemsCount == 0
                ? indicatorAnimation.gameObject.activeSelf ? string.Empty : "Full.VideoGallery.Window.EmptyCollectionMessage.NoVideoTracks".LocalizeString()
                : "Full.VideoGallery.Window.EmptyCollectionMessage.NoMatches".LocalizeString()
                : string.Empty;
        }

        public void SetPresenters(IReadOnlyList<IGalleryItemPresenter<Track>> itemPresenters)
        {
            var spaceCalculator = new EquidistantChunkSpaceCalculator(
                GRID_HORIZONTAL_PADDING,
                GRID_MIN_HORIZONTAL_ITEM_SPACE);
            // Replaces any earlier holder so that the list builder draws rows from the given
            // presenter list.
            elementHolder = new ui6.RowHolder<IGalleryItemPresenter<Track>>(itemPresenters, spaceCalculator);
            listBuilder.LinkList(elementHolder);
        }

        public void RefreshElementPositions()
        {
            // Rows are rebuilt for the viewport width, the list is marked for redraw, and the
            // empty-collection text is updated, so call this after any change to items, filter or
            // size.
            elementHolder.RearrangeCollection(GridViewWidth);
            listBuilder.SetDirty();
            RefreshEmptyMessage();
        }

        public void ForceRebuildLayout()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentGroup);
        }

        private void RefreshLocalization()
        {
            titleLabel.text = "Full.VideoGallery.Window.Title".LocalizeString();
            sortByDropdown.UpdateToggleButtonTitle();
            RefreshEmptyMessage();
        }

        /// <summary>
        /// Reports the view's visibility as this consumer's active state.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;

        void IConsumer.Consume(IReusableData inputData)
        {
            // Incoming input is matched against the hotkeys list.
            Strategy.Consume(inputData, hotkeys);
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(this.FullName());
            UIHelperShared.Fill(log, hotkeys, true);
        }

        private void InitializeHotkeys()
        {
            hotkeys = new List<TriggerData>
            {
                UIHelper.Generate(closeButton, new[] { new HotKeyConfig(KeyCode.Escape, HotkeyOptions.Default, Array.Empty<KeyCode>()) }),
            };
            // Registers this view as a consumer with the input system.
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }
    }
}
