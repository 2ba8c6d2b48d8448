/*
 * A window that shows projects as a grid, with sort and project-type dropdowns, a search field,
 * close and authenticate buttons, a loading indicator and an empty-collection message. User
 * actions leave only through the four public events, and whoever listens pushes the resulting
 * state back in through SetPresenters and the Refresh methods. Awake builds both dropdowns over
 * the one shared list, wires the buttons, subscribes to language changes and registers the Escape
 * hotkey with the input system. SetPresenters has to run before RefreshElementPositions, which
 * uses the row holder without a null check. The empty message is worked out from the indicator
 * state and the holder's two counts.
 */
#nullable enable

using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using aux;
using EventSystems = UnityEngine.EventSystems;
using ui6;
using ui7;
using Evvirel;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace CyteMex
{
    public sealed class ProjectGalleryView : UnityEngine.EventSystems.UIBehaviour, input2.IToggleConsumer, input2.IConsumer
    {
        #region Inspector
        [HeaderAttribute("Common")]
        [SerializeField] Canvas canvas = null!;
        [SerializeField] Text titleLabel = null!;
        [SerializeField] GameObject closeButtonGroup = null!;
        [SerializeField] Button closeButton = null!;
        [SerializeField] ContextMenuDropdownListElement7 dropdownItemPrefab = null!;

        [HeaderAttribute("Dropdowns")]
        [SerializeField] DropdownToggle7 sortByToggleButton = null!;
        [SerializeField] DropdownToggle7 projectTypeToggleButton = null!;
        [SerializeField] DropdownList7 commonDropdownList = null!;

        [SpaceAttribute]
        [SerializeField] SimpleFilterViewImpl6 searchField = null!;

        [HeaderAttribute("Additional authenticating")]
        [SerializeField] GameObject authenticateGroup = null!;
        [SerializeField] Button authenticateButton = null!;

        [HeaderAttribute("Collection")]
        [SerializeField] CustomHeightListBuilder5 listBuilder = null!;
        [SerializeField] ProjectGalleryGridItemView projectGridItemPrefab = null!;

        [SpaceAttribute]
        [SerializeField] LoadingBarAnimation indicatorAnimation = null!;
        
        [SpaceAttribute]
        [SerializeField] Text emptyCollectionLabel = null!;
        #endregion
        
        #region Locals
        private const int GRID_HORIZONTAL_PADDING = 8;
        private const int GRID_MIN_HORIZONTAL_ITEM_SPACE = 0;
        
        /// <summary>
        /// Created in Awake, like projectTypeDropdown. Both wrap the same commonDropdownList, each
        /// with its own toggle button.
        /// </summary>
        private Dropdown7WithResizableList<ProjectGalleryControllerBase.SortingTypeEnum, DropdownList7ItemPresenterWithPreferredWidth<ProjectGalleryControllerBase.SortingTypeEnum>> sortByDropdown = null!; 
        private Dropdown7WithResizableList<ProjectsFilterType, DropdownList7ItemPresenterWithPreferredWidth<ProjectsFilterType>> projectTypeDropdown = null!;
        
        /// <summary>
        /// Null until the first SetPresenters call and replaced by every later one. Hiding the
        /// window disposes it.
        /// </summary>
        private RowHolder<IProjectGalleryItemPresenter> elementHolder = null!;
        #endregion

        #region Properties
        /// <summary>
        /// Visibility is nothing more than canvas.enabled. The setter also switches the list
        /// builder on or off. Showing re-reads the loaded-project state and the localized texts,
        /// and hiding disposes the row holder.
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
                    RefreshCloseButton();
                    RefreshLocalization();
                }
                else
                {
                    // Hiding the window before SetPresenters has ever run finds no holder to
                    // dispose.
                    elementHolder?.Dispose();
                }
            }
        }

        private bool IsLoadingAnimationActive => indicatorAnimation.gameObject.activeSelf;
        /// <summary>
        /// Stays true until RefreshActivityIndicatorAsync(true) first runs. Until then
        /// RefreshEmptyMessage keeps the label blank, so no empty message shows before any loading
        /// has started. Nothing sets it back to true.
        /// </summary>
        private bool hasActivityIndicatorNeverStarted = true;
        public SimpleFilterViewImpl6 SearchView => searchField;
        public ProjectGalleryGridItemView GridItemPrefab => projectGridItemPrefab;
        /// <summary>
        /// Width of the scroll viewport, used as the row width when the grid is rearranged.
        /// </summary>
        private float GridViewWidth => listBuilder.scrollView.viewport.rect.width;
        #endregion

        #region Events
        public event Action<ProjectGalleryControllerBase.SortingTypeEnum>? OnSortByChanged;
        public event Action<ProjectsFilterType>? OnProjectTypeChanged;
        public event Action? OnCloseButtonClicked;
        public event Action? OnAuthButtonClicked;
        #endregion
        
        #region Init
        protected override void Awake()
        {
            base.Awake();

            sortByDropdown = InitializeSortByDropdown();
            projectTypeDropdown = InitializeProjectTypeDropdown();
            
            closeButton.onClick.AddListener(() => OnCloseButtonClicked?.Invoke());
            authenticateButton.onClick.AddListener(() => OnAuthButtonClicked?.Invoke());
            // Re-localizes the title, both dropdown captions and the empty message whenever the
            // language setting changes, whether or not the window is visible.
            SettingsService.Instance.CurrentSettings.CurrentLanguage.OnChanged += _ => RefreshLocalization();

            InitializeHotkeys();
        }

        private Dropdown7WithResizableList<ProjectGalleryControllerBase.SortingTypeEnum, DropdownList7ItemPresenterWithPreferredWidth<ProjectGalleryControllerBase.SortingTypeEnum>> InitializeSortByDropdown()
        {
            var dropdown = new Dropdown7WithResizableList<ProjectGalleryControllerBase.SortingTypeEnum, DropdownList7ItemPresenterWithPreferredWidth<ProjectGalleryControllerBase.SortingTypeEnum>>(
                sortByToggleButton,
                commonDropdownList,
                null,
                -1,
                -10);
            
            // The view does not sort anything itself. A submitted value only goes out through
            // OnSortByChanged.
            dropdown.Submitted += value => OnSortByChanged?.Invoke(value);

            var sortingTypes = new List<ProjectGalleryControllerBase.SortingTypeEnum>
            {
                ProjectGalleryControllerBase.SortingTypeEnum.Recent,
                ProjectGalleryControllerBase.SortingTypeEnum.ByName
            };
            
            // Each item gets a caption function that maps its value to a localized string, and any
            // value not listed maps to null. The prefab and HelperV5.UIElementHeight are passed
            // along for every item.
            dropdown.Initialize(sortingTypes, data => new DropdownList7ItemPresenterWithPreferredWidth<ProjectGalleryControllerBase.SortingTypeEnum>(
                data, 
                value => value switch
                {
                    ProjectGalleryControllerBase.SortingTypeEnum.Recent => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.Recent"),
                    ProjectGalleryControllerBase.SortingTypeEnum.ByName => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.ByName"),
                    _ => null
                }, 
                dropdownItemPrefab,
                HelperV5.UIElementHeight));

            return dropdown;
        }
        
        private Dropdown7WithResizableList<ProjectsFilterType, DropdownList7ItemPresenterWithPreferredWidth<ProjectsFilterType>> InitializeProjectTypeDropdown()
        {
            var dropdown = new Dropdown7WithResizableList<ProjectsFilterType, DropdownList7ItemPresenterWithPreferredWidth<ProjectsFilterType>>(
                projectTypeToggleButton,
                commonDropdownList,
                null,
                -1,
                -10);
            
            // A submitted filter value is only forwarded through OnProjectTypeChanged.
            dropdown.Submitted += value => OnProjectTypeChanged?.Invoke(value);

            var projectTypes = new List<ProjectsFilterType>
            {
                ProjectsFilterType.All,
                ProjectsFilterType.Cloud,
                ProjectsFilterType.SharedLocation,
                ProjectsFilterType.Local,
                ProjectsFilterType.Archived
            };
            
            dropdown.Initialize(projectTypes, data => new DropdownList7ItemPresenterWithPreferredWidth<ProjectsFilterType>(
                data, 
                value => value switch
                {
                    ProjectsFilterType.All => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.Active"),
                    ProjectsFilterType.Cloud => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.Cloud"),
                    ProjectsFilterType.SharedLocation => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.SharedLocation"),
                    ProjectsFilterType.Local => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.Local"),
                    ProjectsFilterType.Archived => StringExtensions.LocalizeString("Full.ProjectGallery.Window.Toolbar.SortByDropdown.Value.Archived"),
                    _ => null
                }, 
                dropdownItemPrefab,
                HelperV5.UIElementHeight));

            return dropdown;
        }
        #endregion
        
        #region Refresh
        public void SetPresenters(IReadOnlyList<IProjectGalleryItemPresenter> itemPresenters)
        {
            // Rows are laid out with GRID_HORIZONTAL_PADDING (8) as padding and a minimum item
            // spacing of 0. Linking only hands the holder to the list builder, and positions are
            // computed later in RefreshElementPositions.
            elementHolder = new RowHolder<IProjectGalleryItemPresenter>(itemPresenters, new EquidistantChunkSpaceCalculator(GRID_HORIZONTAL_PADDING, GRID_MIN_HORIZONTAL_ITEM_SPACE));
            listBuilder.LinkList(elementHolder);
        }

        public void RefreshElementPositions()
        {
            // Rows are rebuilt for the current viewport width, and the builder is then marked
            // dirty so it redraws. The empty message is recomputed last because the holder's
            // counts may have changed.
            elementHolder.RearrangeCollection(GridViewWidth);
            listBuilder.SetDirty();
            RefreshEmptyMessage();
        }

        public void RefreshSortingType(ProjectGalleryControllerBase.SortingTypeEnum value)
        {
            // Shows a value that was chosen elsewhere as the current selection in the dropdown.
            sortByDropdown.Toggle(value);
        }

        public void RefreshProjectType(ProjectsFilterType value)
        {
            projectTypeDropdown.Toggle(value);
        }
        
        public void RefreshCloseButton()
        {
            // The close button is shown only while LoadedProject.Instance is non-null, that is,
            // when there is a project to go back to.
            var isButtonShouldBeVisible = LoadedProject.Instance is not null;
            closeButtonGroup.SetActive(isButtonShouldBeVisible);
        }

        /// <summary>
        /// An async void method, so callers cannot await it. Showing starts the animation and
        /// clears the never-started flag. Hiding first awaits StopAnimation, so RefreshEmptyMessage
        /// reads the indicator as StopAnimation leaves it.
        /// </summary>
        public async void RefreshActivityIndicatorAsync(bool isIndicatorVisible)
        {
            if (isIndicatorVisible)
            {
                hasActivityIndicatorNeverStarted = false;
                indicatorAnimation.StartAnimation();
            }
            else
            {
                // Technical: it is possible to show the empty message immediately, but UX experience says it is looks ugly due animation freeze.
                await indicatorAnimation.StopAnimation();
                RefreshEmptyMessage();
            }
        }

        public void RefreshAuth(bool isAuthWarningVisible)
        {
            authenticateGroup.SetActive(isAuthWarningVisible);
        }
        
        private void RefreshEmptyMessage()
        {
            // Worked cases: while the indicator is active, or before it has ever started, the
            // label is blank. With Count 0 and ItemsCount 0 it shows NoProjects. With Count 0 and
            // ItemsCount 5 it shows NoMatches. Any Count above 0 gives a blank label. A null
            // holder makes Count null, which matches no 0 arm, so that is blank too.
            emptyCollectionLabel.text = IsLoadingAnimationActive || hasActivityIndicatorNeverStarted
                ? string.Empty // The indicator started animation or loading source first time
                : elementHolder?.Count switch
                {
                    0 when elementHolder.ItemsCount == 0 => StringExtensions.LocalizeString("Full.ProjectGallery.Window.EmptyCollectionMessage.NoProjects"),
                    0 => StringExtensions.LocalizeString("Full.ProjectGallery.Window.EmptyCollectionMessage.NoMatches"),
                    _ => string.Empty
                };
        }
        
        public void RefreshScrollPosition()
        {
        }

        private void RefreshLocalization()
        {
            titleLabel.text = StringExtensions.LocalizeString("Full.ProjectGallery.Window.Title");
            // Captions are produced by the item caption functions, so updating the toggle titles
            // picks up the new language.
            sortByDropdown.UpdateToggleButtonTitle();
            projectTypeDropdown.UpdateToggleButtonTitle();
            RefreshEmptyMessage();
        }
        #endregion

        #region Input
        private IEnumerable<input2.TriggerData> hotkeys = null!;

        private void InitializeHotkeys()
        {
            // The only hotkey is Escape, generated against closeButton so that it acts as that
            // button.
            hotkeys = new List<input2.TriggerData>
            {
                UIHelper.Generate(closeButton,
                    new input2.HotKeyConfig(KeyCode.Escape) // Esc
                )
            };
            
            // Registers this view as an input consumer. The input system reaches it through
            // Consume, Fill and IsActive below.
            LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
        }
        
        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            // Incoming input is matched against the hotkey list built in InitializeHotkeys.
            input2.Strategy.Consume(inputData, hotkeys);
        }

        /// <summary>
        /// Reports the view as active exactly when IsVisible, that is canvas.enabled, is true.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => IsVisible;

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            // Writes the view's full name and then its hotkeys into the input log.
            log.Add(UnityHelpersShared.FullName(this));
            UIHelperShared.Fill(log, hotkeys, true);
        }
        #endregion
    }
}
