/*
 * Drives a properties panel. ShowProperties stores the incoming property list and marks the panel
 * dirty. On the next Update while the panel is active, the panel rebuilds its category and row
 * presenters into one flat list that the view's list builder draws, with a favorites category
 * built from the current preset first. Factory events wire every new category and row to click,
 * toggle and right-click handlers, which change the shared selection, open categories or open the
 * context menu. The context menu is rebuilt from the selection, rights flags and mode each time it
 * opens, and its actions turn the selection into events for search sets, export, favorites or
 * custom-property edits that reuse one entity buffer. Update also runs VR-pad or gamepad scrolling
 * and the search's per-frame work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;
using aux;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search.PropertyCondition;
using vim;
using input2;
using UserProps;
using Debug = UnityEngine.Debug;
using UnityEngine.Pool;
using Vector2 = UnityEngine.Vector2;

namespace Properties
{
    /// <summary>
    /// The finder, interval highlight and selection built in Awake hold the same categories list
    /// object, and the rebuild clears and refills that list in place, which keeps them all looking
    /// at the current presenters. As an input consumer the panel runs its hotkey triggers and
    /// forwards input to the value picker.
    /// </summary>
    public class PropertiesFacade : MonoBehaviour, IConsumer, IPropertiesFacade, IToggleConsumer
    {
        /// <summary>
        /// The value of currentAddToFavStrategy picks what AddToFavorite does. OK adds to the
        /// current preset, the two CREATE_NEW values create a new set from the shared or the
        /// default caption, and DISABLED only logs an error.
        /// </summary>
        public enum eAddToFavorite
        {
            OK = 0,
            DONT_HAS_RIGHTS_TO_CHANGE_SHARED__CREATE_NEW = 1,
            CURRENT_IS_DEFAULT__CREATE_NEW = 2,
            DISABLED = 3,
        }

        /// <summary>
        /// The panel's parts are made from its view: the row factory, the search over the rows with
        /// its highlights, the row selection and the width observer; the value picker from its own
        /// dropdown. The rows are handed to the view's list, and the panel joins the controller,
        /// which fills it at once.
        /// The scene screen's facade (PropertiesFacadeSceneScreen) extends this.
        /// </summary>
        protected virtual void Awake()
        {
            // Both factory events fire for each presenter the factory creates, so every category
            // and row gets its handlers and its remembered open state at creation time.
            factory = new PropertiesFactory(Viewer);
            factory.OnCreateNewCategory += OnCreateNewCategory;
            factory.OnCreateNewProperty += OnCreateNewProperties;
            // The search gets the list builder's SetDirty and FocusOnProperty as callbacks, so a
            // hit can open its category and scroll the list to the row.
            var context = PropertiesFinder.Context.Create(Viewer.listBuilder.SetDirty, FocusOnProperty);
            context.ListBuilderScrollViewContent = Viewer.listBuilder.scrollView.content;
            context.FilterView = Viewer.SimpleFilterView;
            context.FindLayer = Viewer.FindLayer;
            context.SelectPrevFinded = Viewer.FindedSelectPrevBtn;
            context.SelectNextFinded = Viewer.FindedSelectNextBtn;
            context.FindedObjectsCountLabel = Viewer.FindedObjectCountLabel;
            searchComponent = new PropertiesFinder(categories, context);
            searchComponent.RebuildIntervalRequested += Finder_RebuildIntervalRequested;
            // The highlight gets the same categories list and the list content transform, and it
            // redraws from the hit lists the finder raises through RebuildIntervalRequested.
            intervalHightlight = new PropertiesAdapterIntervalsHighlight(categories, Viewer.intervalHighlight, Viewer.listBuilder.scrollView.content);
            selection = new PropertiesSelection(categories);
            // Every selection change recomputes each category's selected state and the select-all
            // button's state.
            selection.OnSelectionChanged += Selection_OnSelectionChangeHandler;
            // The observer is ticked in Update and reports width changes, which mark every row's
            // height dirty.
            windowWidthChangeObserver = new WidthChangeObserver(Viewer.RectTransform);
            windowWidthChangeObserver.OnChanged += OnWindowWidthChangeHandler;
            valuePickerDropdownController = new ValuePickerDropdownController(valuePickerDropdown, valueDropdownItem);
            // The holder wraps drawedElements itself, so refilling that list and calling
            // ForceRefresh is what changes the rows shown.
            Viewer.listBuilder.LinkList(new ElementsHolderCustom<IDrawableCustomHeight>(drawedElements));
            // Stays after every part above is built, since any immediate call back into this
            // facade, such as ShowProperties, uses the selection and the view.
            LSingleton<PropertiesController>.Instance.ApplyFacade(this);
        }

        public event Action OnClose;
        public event Action OnExitCommonPropsBtnClicked;
        /// <summary>
        /// Raised after user actions in the panel, such as row and category clicks, menu actions
        /// and the select-all path through the view.
        /// </summary>
        public event Action OnInteracted;
        public event Action<List<AttribValue>> CreateNewSearchSetRequested;
        public event Action<List<AttribValue>> AddToCurrentSearchSetRequested;
        public event Action<List<AttribValue>> FindSamePropRequested;
        public event Action<DrawPropertiesMode> OnPropertiesModeChanged;
        public event Action OnShowLastInteractedBtnClicked;
        public event Action OnExitLastInteractedModeBtnClicked;
        public event Action OnShowCommonPropertiesBtnClicked;
        public event Action<List<AttribBase>> OnExportToXlsBtnClicked;
        public event Action OnTick;
        public event Action OnRefreshCurrentPropertiesRequested;

        /// <summary>
        /// Flat draw order for the list builder: each category is followed by its rows, with the
        /// favorites category first. Elements are released before this list is cleared.
        /// </summary>
        private List<IDrawableCustomHeight> drawedElements = new List<IDrawableCustomHeight>();
        /// <summary>
        /// Category presenters keyed by the category NameType hash, so properties of the same
        /// category share one presenter during a rebuild. The map is cleared together with
        /// categories.
        /// </summary>
        private Dictionary<long, PropertiesCategoryPresenter> mapOfCategories = new Dictionary<long, PropertiesCategoryPresenter>();
        private InputWindow.Connector inputWindowConnector = new InputWindow.Connector("Properties preset dropdown");
        private NothigSelectedState nothingSelectedState = new NothigSelectedState();
        /// <summary>
        /// Enables the search-set entries of the context menu; ApplyConnection sets it to false
        /// when a connection disables custom-property management.
        /// </summary>
        private EventedProperty<bool> isFindObjectsButtonEnabled = new EventedProperty<bool>(true);

        private bool isManageCustomPropsDisabled;

        private const float favoriteCategoryNameLeftOffset = 12f;
        public PropertiesFacadeLocationEnum CurrentFacadeLocation;
        /// <summary>
        /// Mode of the last ShowProperties call. It is used to detect mode changes and to choose
        /// the LastInteracted behaviour of the context menu and the value picker.
        /// </summary>
        private DrawPropertiesMode currentMode;
        [SerializeField] PropertiesViewer Viewer;
        private PropertiesSelection selection;
        /// <summary>
        /// Names of opened categories, owned outside and handed in by
        /// ApplyOpenedCategoriesContainer. The set outlives rebuilds, so new presenters reopen by
        /// name, and it must be applied before the first category is created or toggled.
        /// </summary>
        private HashSet<string> openedCategories;
        /// <summary>
        /// Shared scratch list of entity IDs: each dialog action fills it before opening, and its
        /// completion or confirm callback clears it.
        /// </summary>
        private List<EntityID> entityListBuffer = new List<EntityID>();
        /// <summary>
        /// True while the pad is released; the first press consumes it to start a single stepped
        /// scroll.
        /// </summary>
        private bool instantScroll = true;

        private PresetDropdown presetDropdown;

        /// <summary>
        /// Category presenters in draw order. After a rebuild index 0 is the favorites category,
        /// and the rest follow the order in which their categories first appear in the properties
        /// list.
        /// </summary>
        private List<PropertiesCategoryPresenter> categories = new List<PropertiesCategoryPresenter>();
        /// <summary>
        /// The last list passed to ShowProperties; when it is null, the next rebuild stops after
        /// creating the favorites category and marks nothing selected.
        /// </summary>
        private List<PropertyData> properties;
        /// <summary>
        /// During a rebuild this holds the data of incoming properties whose attribute is in the
        /// current preset, and BuildFavoriteCategory takes row values from it.
        /// </summary>
        private List<PropertyData> favoritePropsBuffer = new List<PropertyData>();
        /// <summary>
        /// Time of the last pad press; continuous scrolling starts only delayStartScrolling seconds
        /// after it.
        /// </summary>
        private float lastDownTime = 0;
        private bool padIsDown = false;
        /// <summary>
        /// Gamepad d-pad flags that UpdateXbox recomputes each frame. XboxUp and XBoxDown are true
        /// for one frame only, while XBoxPressed holds the pressed level.
        /// </summary>
        private bool XboxUp;
        private bool XBoxDown;
        private bool XBoxPressed;

        [Header("Value Picker")]
        [SerializeField] ListInfoValuePickerDropdown valuePickerDropdown;
        [SerializeField] DropdownItemNewValue valueDropdownItem;
        private ValuePickerDropdownController valuePickerDropdownController;
        private BaseVRControllersInput vrInput;

        /// <summary>
        /// Scroll tuning. A press jumps linesToScroll lines of 48 units over scrollTime seconds.
        /// After delayStartScrolling, a held pad scrolls from minScrollPerSecond, gaining
        /// scrollSpeedIncrease per second up to maxScrollPerSecond.
        /// </summary>
        [SerializeField] float delayStartScrolling = 0.5f;
        [SerializeField] float minScrollPerSecond = 300f;
        [SerializeField] float scrollSpeedIncrease = 200f;
        [SerializeField] float maxScrollPerSecond = 1800;
        [SerializeField] int linesToScroll = 3;
        [SerializeField] float scrollTime = .2f;

        /// <summary>
        /// Current held-scroll speed; it is reset to minScrollPerSecond on every frame the pad is
        /// up.
        /// </summary>
        [SerializeField] float scrollPerSecond;
        /// <summary>
        /// The single running smooth-scroll coroutine, or null; ScrollTo stops it before starting
        /// another.
        /// </summary>
        Coroutine scrollToCrt = null;

        private PropertiesFactory factory;
        private PropertiesFinder searchComponent;
        private PropertiesAdapterIntervalsHighlight intervalHightlight;
        /// <summary>
        /// Its StartEditCategory is called right before a user category's context menu opens.
        /// </summary>
        private CategoryDropdown categoryDropdown = null;

        /// <summary>
        /// Set by SetDirty and consumed once in Update, so any number of ShowProperties calls or
        /// preset changes in one frame lead to a single rebuild.
        /// </summary>
        private bool drawedElementsIsDirty;
        /// <summary>
        /// When set, the next active Update restarts the search once and clears the flag.
        /// </summary>
        private bool isNeedRefind;

        private IEditPropertyWindow editPropertiesWindow
        {
            get { return SetUserPropertyDialogLogic.Instance; }
        }

        private PropertiesPresetController presetController
        {
            get { return PropertiesPresetController.Instance; }
        }

        private PropertiesPresetData currentPreset
        {
            get { return presetController.CurrentPreset; }
        }

        private CanEditCurrentPreset canEditCurrentPreset;
        private PresetEditorController.Connector presetEditorConnector;
        private WidthChangeObserver windowWidthChangeObserver;
        /// <summary>
        /// Its Value selects the branch AddToFavorite takes.
        /// </summary>
        private EventedProperty<eAddToFavorite> currentAddToFavStrategy;

        #region Properties
        public bool IsActive { get; private set; }
        /// <summary>
        /// Heights depend on the tablet flag: 49 or 32 for the favorites header, and 32 or 24 for a
        /// row.
        /// </summary>
        public static float FAVORITE_CAT_HEIGHT { get { return RuntimePropertiesShared.IsTablet.Value ? 49 : 32; } }
        public static float PROP_HEIGHT { get { return RuntimePropertiesShared.IsTablet.Value ? 32 : 24; } }
        /// <summary>
        /// Null before the first rebuild. Each rebuild puts the favorites category at index 0,
        /// which is the category BuildFavoriteCategory adds rows to.
        /// </summary>
        private PropertiesCategoryPresenter FavoriteCategory
        {
            get
            {
                if (categories.Count == 0)
                {
                    return null;
                }

                return categories[0];
            }
        }

        /// <summary>
        /// False when no project is loaded; otherwise it is the loaded project's answer for the
        /// share operation.
        /// </summary>
        private bool HasRightsToChangeSharedPreset
        {
            get { return LoadedProject.Instance != null && LoadedProject.Instance.IsEnable(vim.Marker.OP.SHARE, true); }
        }        
        
        string OpenFavoritePropertyEditorCaption
        {
            get { return StringExtensions.LocalizeString("Properties.ContextMenu.OpenFavoritePropertyEditor"); }
        }        
        private bool HasRightsToChangePresets
        {
            get { return PropertiesPresetController.Instance.HasRightsToChangeOrShareSharedPresets; }
        }

        #endregion Properties

        #region Unity methods

        /// <summary>
        /// Row heights are measured lazily, so after a UI scale change each row is marked to be
        /// measured again.
        /// </summary>
        public void OnUIScaleChangeHandler()
        {
            SetAllPropertiesHeightIsDirty();
        }

        /// <summary>
        /// Raised by the width observer ticked in Update; a new width can change row heights the
        /// same way a scale change does.
        /// </summary>
        private void OnWindowWidthChangeHandler()
        {
            SetAllPropertiesHeightIsDirty();
        }

        /// <summary>
        /// Walks every category, favorites included, and marks each row without rebuilding the
        /// list.
        /// </summary>
        private void SetAllPropertiesHeightIsDirty()
        {
            categories.ForEach(category =>
            {
                category.ForEachProp(prop =>
                {
                    prop.SetHeightIsDirty();
                });
            });
        }

        /// <summary>
        /// Sets the favorites header label's minimum width to its preferred width at the current
        /// height plus favoriteCategoryNameLeftOffset. For example, text needing 100 units gives a
        /// minimum width of 112.
        /// </summary>
        private void RefreshFavoriteCategoryNameWidth()
        {
            Vector2 additionalSize = new Vector2(0f, Viewer.favoriteCategoryName.rectTransform.rect.height);
            float textWidth = UIHelperShared.GetPreferredWidth(Viewer.favoriteCategoryName, ref additionalSize);
            Viewer.favoriteCategoryNameElement.minWidth = textWidth + favoriteCategoryNameLeftOffset;
        }

        /// <summary>
        /// OnTick fires every frame even while the panel is hidden; the rest runs only while it is
        /// active. The rebuild runs before the refind check and before the category updates, so
        /// those see the new presenters; RebuildDrawedElements also starts a refind itself.
        /// </summary>
        private void Update()
        {
            OnTick?.Invoke();
            if (IsActive)
            {
                UpdateControllers();
                searchComponent.Update();
                if (drawedElementsIsDirty)
                {
                    drawedElementsIsDirty = false;
                    RebuildDrawedElements();
                }
                if (isNeedRefind)
                {
                    isNeedRefind = false;
                    searchComponent.StartRefind();
                }
                foreach (var c in categories)
                {
                    c.Update();
                }
                windowWidthChangeObserver.Tick();
            }
        }

        #endregion

        #region API methods

        /// <summary>
        /// A null connection leaves custom-property management on and the find button enabled. A
        /// connection that disables management flips both flags, and the Manage entry and the
        /// search-set entries of the menu take those flags.
        /// </summary>
        public void ApplyConnection(IPropertiesFacadeConnection propertiesFacadeConnection)
        {
            Viewer.ApplyConnection(propertiesFacadeConnection);
            isManageCustomPropsDisabled = propertiesFacadeConnection != null && propertiesFacadeConnection.isManagerCustomPropertiesDisabled;
            isFindObjectsButtonEnabled.Value = propertiesFacadeConnection == null || !propertiesFacadeConnection.isManagerCustomPropertiesDisabled;
        }

        /// <summary>
        /// Only the change from active to hidden closes the preset editor without saving and closes
        /// the input window; hiding an already hidden panel does neither.
        /// </summary>
        public void SetIsVisible(bool value)
        {
            if (IsActive && !value)
            {
                PresetEditorPresenter.Instance.CloseWithoutSaving(presetEditorConnector);
                inputWindowConnector.CallCloseWindow();
            }
            Viewer.SetVisible(value);
            IsActive = value;
        }

        /// <summary>
        /// The set is kept by reference, so openings recorded here are seen by whoever supplied it.
        /// </summary>
        public void ApplyOpenedCategoriesContainer(HashSet<string> openedCategories)
        {
            this.openedCategories = openedCategories;
        }

        /// <summary>
        /// Sets the forced part of the nothing-selected state; SetIsNoItemSelected sets the part
        /// computed from the mode.
        /// </summary>
        public void SetIsNothingSelectedForcedState(bool value)
        {
            nothingSelectedState.SetForcedState(value);
        }

        private void SetIsNoItemSelected(bool value)
        {
            nothingSelectedState.SetState(value);
        }

        /// <summary>
        /// Releases each drawn element without rebuilding the presenters, so rows are drawn again
        /// with the new units on the list builder's next pass.
        /// </summary>
        public void RefreshDisplayUnits()
        {
            foreach (var elem in drawedElements)
            {
                elem.Release();
            }
            Viewer.listBuilder.SetDirty();
        }

        /// <summary>
        /// Stores the list and defers the rebuild to the next active Update, while the view layers
        /// switch at once. The selection is cleared on every call. OnPropertiesModeChanged fires
        /// only when the mode differs from the previous call, so Common followed by Common fires it
        /// once.
        /// </summary>
        public void ShowProperties(List<PropertyData> properties, DrawPropertiesMode mode, EntityID? lastInteractedEntity, int selectedCount)
        {
            this.properties = properties;
            SetDirty();

            SetIsNoItemSelected(mode == DrawPropertiesMode.None);
            ToggleMultiselectionLayer(mode == DrawPropertiesMode.MultiSelection, lastInteractedEntity, selectedCount);
            // The last-interacted banner needs more than one selected item; LastInteracted with a
            // selectedCount of 1 hides it.
            Viewer.SetLastInteractedMode(mode == DrawPropertiesMode.LastInteracted && selectedCount > 1);
            SetCommonPropsBoxState(mode == DrawPropertiesMode.Common, selectedCount);

            Viewer.SelectAllBtn.SetState(0);
            selection.ClearSelected(true);

            var isCurrentModeChanged = currentMode != mode;
            currentMode = mode;

            if (isCurrentModeChanged)
            {
                OnPropertiesModeChanged?.Invoke(mode);
            }
        }

        #endregion API methods

        #region Private

        #region Show properties

        /// <summary>
        /// Releases and drops all presenters, then creates the favorites category first so it stays
        /// at index 0. With a null list it stops there, which leaves drawedElements empty and skips
        /// ForceRefresh and the refind.
        /// </summary>
        private void RebuildDrawedElements()
        {
            ClearDrawedElements();
            mapOfCategories.Clear();
            categories.Clear();
            favoritePropsBuffer.Clear();

            categories.Add(factory.CreateFavoriteCategory());
            if (properties == null)
            {
                SetIsNoItemSelected(true);
                return;
            }

            // The order matters: AddPropertiesToCategories fills favoritePropsBuffer, which
            // BuildFavoriteCategory reads to give favorite rows their current values.
            AddPropertiesToCategories(properties);
            BuildFavoriteCategory();

            drawedElements.Clear();
            // Flattens the categories into draw order. A favorites row f1 and a Walls category
            // with rows h and w give [Fav, f1, Walls, h, w].
            foreach (var category in categories)
            {
                drawedElements.Add(category);
                foreach (var prop in category.props)
                {
                    drawedElements.Add(prop);
                }
            }
            Viewer.listBuilder.ForceRefresh();
            searchComponent.StartRefind();
        }

        /// <summary>
        /// Applies a new assign-or-manage value to every category and row already built. Presenters
        /// created by later rebuilds read the flag from RuntimeProperties instead.
        /// </summary>
        private void CanAssignOrManageCustomPropRightsChangeHandler(bool value)
        {
            categories.ForEach(c =>
            {
                c.SetCanAssignOrManagerCustomProp(value);
                c.props.ForEach(p =>
                {
                    p.SetHasRightsToEditProperties(value);
                });
            });
        }

        /// <summary>
        /// For each property, the method finds or creates its category and creates a row. The row
        /// is marked custom when the category is user-created and gets the current edit right. When
        /// the current preset holds the attribute, the row is marked favorite and its data is kept
        /// for the favorites category.
        /// </summary>
        private void AddPropertiesToCategories(List<PropertyData> properties)
        {
            foreach (var prop in properties)
            {
                var category = GetCategory(prop.attribValue.Attrib.CategoryAsNameType);
                var propPresenter = factory.CreateProperty(prop, false);

                propPresenter.SetIsCustomProperty(category.CreatedByUser);

                propPresenter.SetHasRightsToEditProperties(RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value);

                category.AddProp(propPresenter);

                if (currentPreset.HasProp(prop.attribValue.Attrib))
                {
                    favoritePropsBuffer.Add(prop);
                    propPresenter.SetIsFavorite(true);
                }
            }
        }

        /// <summary>
        /// Adds one favorites row per preset attribute, in preset order. A preset attribute missing
        /// from the shown properties gets placeholder data with an empty string value, so its row
        /// still appears. For example, a preset with Width and Mark over an object that has only
        /// Width yields a Mark row with no value.
        /// </summary>
        private void BuildFavoriteCategory()
        {
            foreach (var prop in currentPreset.attribs)
            {
                var nameType = prop.Get().CategoryAsNameType;
                var propData = favoritePropsBuffer.Find(p => PropertiesPresetController.IsFavAttribEqualsToAttribBase(prop, p.attribValue.Attrib));
                if (propData == null)
                {
                    propData = new PropertyData(new AttribValue(prop.Get(), new ralveto.Project.Props5.Value(AttribBase.ValueType.String, string.Empty)));
                }

                var favPropPresentere = factory.CreateFavoriteProperty(propData, prop.category_display_name, prop.display_name, false);
                // The custom flag is taken from the attribute's own category hash, because
                // favorite rows sit in the favorites category rather than in their own.
                favPropPresentere.SetIsCustomProperty(UserPropertiesManager.Instance.IsUserCategory(nameType.Hash));

                favPropPresentere.SetHasRightsToEditProperties(RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value);

                favPropPresentere.SetIsFavorite(true);
                FavoriteCategory.AddProp(favPropPresentere);
            }
        }

        /// <summary>
        /// Each element is released before the list forgets it.
        /// </summary>
        private void ClearDrawedElements()
        {
            foreach (var elem in drawedElements)
            {
                elem.Release();
            }
            drawedElements.Clear();
        }

        /// <summary>
        /// Returns the presenter for the category hash, creating it on first use with its
        /// user-created flag and the current right. New categories are appended, so rows in
        /// categories A, B, A give [Fav, A, B].
        /// </summary>
        private PropertiesCategoryPresenter GetCategory(NameType categoryNameType)
        {
            PropertiesCategoryPresenter categoryPresenter = null;
            mapOfCategories.TryGetValue(categoryNameType.Hash, out categoryPresenter);
            if (categoryPresenter == null)
            {
                categoryPresenter = factory.CreateCategoryPresenter(categoryNameType);
                var isCreatedByUser = UserPropertiesManager.Instance.IsUserCategory(categoryNameType.Hash);
                categoryPresenter.CreatedByUser = isCreatedByUser;

                categoryPresenter.SetCanAssignOrManagerCustomProp(RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value);

                categories.Add(categoryPresenter);
                mapOfCategories[categoryNameType.Hash] = categoryPresenter;
            }
            return categoryPresenter;
        }

        #endregion

        public void SetLastInteractedName(string name, int count)
        {
            Viewer.SetLastInteractedText(name, count);
        }

        public IGestureHandler GetGestureBlocker()
        {
            return Viewer.GestureBlocker;
        }

        /// <summary>
        /// Clears the search results and hides the find layer, so a newly loaded scene starts with
        /// no hits.
        /// </summary>
        public void RefreshOnSceneLoaded()
        {
            searchComponent.Clear();
            Viewer.FindLayer.SetActive(false);
        }

        #region Duties

        private void SetDirty()
        {
            drawedElementsIsDirty = true;
        }

        /// <summary>
        /// The message is formatted with the count only while the box is shown.
        /// </summary>
        private void SetCommonPropsBoxState(bool value, int count)
        {
            Viewer.CommonPropsMsgBox.SetActive(value);
            if (value)
            {
                var msg = string.Format(UserText.Properites_CommonProperties, count);
                Viewer.CommonPropsText.text = msg;
            }
        }

        /// <summary>
        /// Opens the category first, so the row is part of the list when the list builder focuses
        /// it.
        /// </summary>
        private void FocusOnProperty(PropertiesCategoryPresenter category, PropertiesPropertyPresenter property)
        {
            SetCategoryIsOpen(category, true);

            Viewer.listBuilder.FocusOnElem(property, 0, false);
        }

        /// <summary>
        /// Does nothing if the category is already in that state. Otherwise it records the name in
        /// openedCategories, which OnCreateNewCategory reads to reopen the category after rebuilds,
        /// and marks the list dirty because the row count changes.
        /// </summary>
        private void SetCategoryIsOpen(PropertiesCategoryPresenter category, bool value)
        {
            if (category.IsOpen == value)
            {
                return;
            }

            if(value)
            {
                openedCategories.Add(category.Name);
            }
            else
            {
                openedCategories.Remove(category.Name);
            }
            category.SetIsOpen(value);
            Viewer.listBuilder.SetDirty();
        }

        #endregion
        #region Scroll


        /// <summary>
        /// Runs only in VR. The right VR pad drives scrolling when both controllers are active and
        /// the pad is set for GUI scroll; otherwise the gamepad d-pad does. A press makes one
        /// stepped scroll, a hold past delayStartScrolling scrolls continuously and speeds up, and
        /// release resets both.
        /// </summary>
        private void UpdateControllers()
        {
            if(!VRManagerShared.Active)
            {
                return; //nothing to do
            }
            bool useController = vrInput != null && vrInput.IsBothControllersActive() && vrInput.UseRightPadForGuiScroll;

            if (!useController)
            {
                UpdateXbox();
            }


            //down
            if (PadDown_Top(useController) || PadDown_Bottom(useController))
            {
                padIsDown = true;
                if(instantScroll)
                {
                    instantScroll = false;
                    lastDownTime = Time.time;
                    // A bottom press moves the top offset down the content by linesToScroll rows
                    // of 48 units, so 3 lines gives +144; a top press moves it back by the same
                    // amount.
                    float top = UIHelperShared.TopOffset(Viewer.scrollRect);

                    if (PadDown_Bottom(useController))
                    {
                        top += 48 * (float)linesToScroll;
                    }
                    else
                    {
                        top -= 48 * (float)linesToScroll;
                    }

                    ScrollTo(Viewer.scrollRect, top, scrollTime);
                }
                
            }
            if(PadUp(useController))
            {
                instantScroll = true;
                padIsDown = false;
            }
            // Continuous phase: it runs only after the pad has been held longer than
            // delayStartScrolling since the press.
            if(padIsDown && Time.time - lastDownTime > delayStartScrolling)
            {
                float dir = PadPressed(useController);
                float top = UIHelperShared.TopOffset(Viewer.scrollRect);
                if (dir != 0)
                {
                    // A positive direction (pad top) lowers the top offset. At 300 units per
                    // second and 0.02 seconds per frame, the offset moves 6 units.
                    top -= Mathf.Sign(dir) * scrollPerSecond * Time.deltaTime;

                    UIHelperShared.SetTopOffset(Viewer.scrollRect, top);

                    // Speed grows with pad deflection and is capped. With a 0.02 second frame, an
                    // increase of 200 and a dir of 1.2, each frame adds 4.8, so a speed of 300
                    // nears 540 after one second.
                    scrollPerSecond = scrollPerSecond + Time.deltaTime * scrollSpeedIncrease * Mathf.Abs(dir);
                    scrollPerSecond = Mathf.Min(scrollPerSecond, maxScrollPerSecond);
                }
                    
            }
            if(!padIsDown)
            {
                scrollPerSecond = minScrollPerSecond;
            }
        }

        /// <summary>
        /// Stops the running scroll first, so only one coroutine writes the offset at a time.
        /// </summary>
        void ScrollTo(ScrollRect scroll, float pos, float scrollTime)
        {
            if(scrollToCrt != null)
            {
                StopCoroutine(scrollToCrt);
                scrollToCrt = null;
            }
            scrollToCrt = StartCoroutine(ScrollToCrt(scroll, pos, scrollTime));
        }

        /// <summary>
        /// Moves at a constant speed fixed at the start: going from 0 to 144 in 0.2 seconds is 720
        /// units per second. The offset advances after each yielded frame until scrollTime has
        /// passed, and then the handle is cleared.
        /// </summary>
        IEnumerator ScrollToCrt(ScrollRect scroll, float pos, float scrollTime)
        {
            float scrollPerSec = (pos - UIHelperShared.TopOffset(scroll)) / scrollTime;
            float curPos = UIHelperShared.TopOffset(scroll);

            float endAt = Time.time + scrollTime;

            while (endAt >= Time.time)
            {
                yield return null;
                curPos += Time.deltaTime * scrollPerSec;
                UIHelperShared.SetTopOffset(scroll, curPos);
            }
            scrollToCrt = null;
        }

        /// <summary>
        /// Edge detection on the d-pad Y axis. XBoxDown is true only on the first frame the axis
        /// leaves zero, XboxUp only on the first frame it returns to zero, and XBoxPressed keeps
        /// the level between frames.
        /// </summary>
        private void UpdateXbox()
        {
            XboxUp = false;
            XBoxDown = false;

            if (Input.GetAxisRaw("360DpadY") != 0)
            {
                if (!XBoxPressed)
                    XBoxDown = true;

                XBoxPressed = true;
            }
            if (Input.GetAxisRaw("360DpadY") == 0)
            {
                if (XBoxPressed)
                    XboxUp = true;

                XBoxPressed = false;
            }
        }
        /// <summary>
        /// Release edge from whichever device UpdateControllers chose.
        /// </summary>
        private bool PadUp(bool useController)
        {
            if (useController)
            {
                return vrInput.IsRightPad_Up();
            }
            return XboxUp;
        }

        /// <summary>
        /// Press edge for the top; for the gamepad the axis must be positive, and the bottom check
        /// below needs it negative.
        /// </summary>
        private bool PadDown_Top(bool useController)
        {
            if (useController)
            {
                return vrInput.IsRightPadTop_Down();
            }
            return XBoxDown && Input.GetAxis("360DpadY") > 0;
        }

        private bool PadDown_Bottom(bool useController)
        {
            if (useController)
            {
                return vrInput.IsRightPadBottom_Down();
            }
            return XBoxDown && Input.GetAxis("360DpadY") < 0;
        }

        /// <summary>
        /// Direction and strength for continuous scrolling: the VR pad's vertical value times 1.5,
        /// or the d-pad sign times 1.2. The sign picks the direction, and the size scales the speed
        /// growth.
        /// </summary>
        private float PadPressed(bool useController)
        {
            if (useController)
            {
                return 1.5f * vrInput.IsRightPadVertical_Value();
            }
            return 1.2f * Mathf.Sign(Input.GetAxis("360DpadY"));
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Clears the selection first, so RefreshContextMenu builds the menu for no selected rows.
        /// </summary>
        private void RightClickHandler()
        {
            selection.ClearSelected(true);
            OpenContextMenu();
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Select-all toggle: with nothing selected it selects all rows; with some or all selected
        /// it deselects all.
        /// </summary>
        private void SelectAllBtn_ClickHandler()
        {
            var isSelected = selection.allSelectionState == SelectionState.NONE;
            selection.SetIsSelectToAll(isSelected);
        }

        /// <summary>
        /// Opens the new-property dialog for the scene's selected entities. On completion with
        /// changes it asks for a refresh, and in every case it clears the shared buffer.
        /// </summary>
        private void View_OnAddCustomPropsBtnClicked()
        {
            Action<bool> onComplete = delegate(bool value) {
                if (value)
                {
                    OnRefreshCurrentPropertiesRequested?.Invoke();
                }
                entityListBuffer.Clear();
            };
            GetListOfSelectedEntities(entityListBuffer);
            editPropertiesWindow.CreateNewPropertyForEntities(entityListBuffer, onComplete);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Rebuilds the menu options from the current selection.
        /// </summary>
        private void Viewer_ContextMenuClicked()
        {
            RefreshContextMenu();
            OnInteracted?.Invoke();
        }

        private void Viewer_ClickOnShowLastInteractred()
        {
            OnShowLastInteractedBtnClicked?.Invoke();
            OnInteracted?.Invoke();
        }

        private void Viewer_ClickOnExitLastInteracted()
        {
            OnExitLastInteractedModeBtnClicked?.Invoke();
            OnInteracted?.Invoke();
        }

        private void Viewer_ClickNowhereHandler()
        {
            selection.ClearSelected(true);
            OnInteracted?.Invoke();
        }

        private void CategoryDropdown_OnRefreshCurrentPropertiesRequested()
        {
            OnRefreshCurrentPropertiesRequested?.Invoke();
        }

        /// <summary>
        /// Hands the finder's hits to the interval highlight, which redraws from them.
        /// </summary>
        private void Finder_RebuildIntervalRequested(List<PropertiesFinder.FindedElement> list)
        {
            intervalHightlight.RebuildIntervals(list);
        }

        /// <summary>
        /// A preset change alters which rows are favorites, so the label updates now, the selection
        /// clears and the next Update rebuilds.
        /// </summary>
        private void ChangePreset_Handler()
        {
            RefreshCurrentPresetView();
            selection.ClearSelected(true);
            SetDirty();
        }

        private void RefreshCurrentPresetView()
        {
            Viewer.CurrentPresetLabel.text = currentPreset?.Name;
            Viewer.IconIsCurrentPresetShared.gameObject.SetActive(currentPreset.IsShared);
        }

        private void ShowCommonPropertiesBtn_ClickHandler()
        {
            OnShowCommonPropertiesBtnClicked?.Invoke();
        }

        /// <summary>
        /// Called by the factory for each new category. A category reopens if its name was opened
        /// before, and in VR every category opens. The handler closures capture the presenter, so
        /// each one acts on its own category.
        /// </summary>
        private void OnCreateNewCategory(PropertiesCategoryPresenter presenter)
        {
            if (openedCategories.Contains(presenter.Name) || VRManagerShared.Active)
            {
                SetCategoryIsOpen(presenter, true);
            }

            presenter.OnClick += () => CategoryPresenter_OnClick(presenter);
            presenter.OnToggleClick += () => CategoryPresenter_OnToggleClick(presenter);
            presenter.BeforeOpenUserCatContextMenu += () => CategoryPresenter_BeforeOpenUserCatContextMenu(presenter);
        }

        private void CategoryPresenter_BeforeOpenUserCatContextMenu(PropertiesCategoryPresenter presenter)
        {
            // Starts editing the category in the category dropdown before its context menu opens.
            categoryDropdown.StartEditCategory(presenter);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// A toggle click selects the whole category through the shared selection.
        /// </summary>
        private void CategoryPresenter_OnToggleClick(PropertiesCategoryPresenter presenter)
        {
            selection.SelectCategory(presenter);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// A plain click flips the open state, which is recorded in openedCategories.
        /// </summary>
        private void CategoryPresenter_OnClick(PropertiesCategoryPresenter presenter)
        {
            SetCategoryIsOpen(presenter, !presenter.IsOpen);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Called by the factory for each new row, and each handler closure captures this
        /// presenter. The edit button passes its RectTransform so that the value picker opens at
        /// it.
        /// </summary>
        private void OnCreateNewProperties(PropertiesPropertyPresenter presenter)
        {
            presenter.OnClick += () => PropertyPresenter_OnClick(presenter);
            presenter.OnToggleClick += () => PropertyPresenter_OnToggleClick(presenter);
            presenter.OnRightClick += () => PropertyPresenter_OnRightClick(presenter);
            presenter.RequestSetListBuilderDirty += PropertyPresenter_SetListBuilderIsDirtyRequested;
            presenter.OnValueClicked += () => PropertyPresenter_OnValueClicked(presenter);
            presenter.OnEditButtonClicked += (buttonRt) => OpenEditPropertyFromEditButton(presenter, buttonRt);
        }

        /// <summary>
        /// Opens every URL the row holds, in order.
        /// </summary>
        private void PropertyPresenter_OnValueClicked(PropertiesPropertyPresenter presenter)
        {
            foreach (var url in presenter.URLs)
            {
                UnityHelpersShared.OpenURL(url);
            }
        }

        private void PropertyPresenter_SetListBuilderIsDirtyRequested()
        {
            Viewer.listBuilder.SetDirty();
        }

        /// <summary>
        /// A right-click on an unselected row selects that row alone first; on a selected row the
        /// current multi-selection is kept for the menu.
        /// </summary>
        private void PropertyPresenter_OnRightClick(PropertiesPropertyPresenter presenter)
        {
            if (!presenter.IsSelected)
            {
                selection.SelectProperty(presenter, false);
            }
            OpenContextMenu();
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// A plain click selects through the shared selection with additive set to false; the
        /// toggle click below passes true.
        /// </summary>
        private void PropertyPresenter_OnClick(PropertiesPropertyPresenter presenter)
        {
            selection.SelectProperty(presenter, false);
            OnInteracted?.Invoke();
        }

        private void PropertyPresenter_OnToggleClick(PropertiesPropertyPresenter presenter)
        {
            selection.SelectProperty(presenter, true);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Collects the attribute of each selected value and hands the list to
        /// OnExportToXlsBtnClicked; the export itself happens in its subscriber.
        /// </summary>
        private void ExportToCSV()
        {
            var selectedAttribs = selection.GetSelectedAttribs();
            var attribs = new List<AttribBase>();
            selectedAttribs.ForEach(att => attribs.Add(att.Attrib));
            OnExportToXlsBtnClicked?.Invoke(attribs);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Works only when the current preset can be managed: it removes each selected row's
        /// attribute and then pushes the current preset once. OnInteracted fires in either case.
        /// </summary>
        private void RemoveFromFavorite()
        {
            if (presetController.CanManageCurrentPreset)
            {
                foreach (var prop in selection.GetSelectedProperties())
                {
                    presetController.RemoveAttribFromCurrentPreset(prop.attribValue.Attrib, false);
                }
                presetController.TryUpdatePresets(new List<PropertiesPresetData> { presetController.CurrentPreset });
            }

            OnInteracted?.Invoke();
        }

        private void AddToFavorite()
        {
            switch (currentAddToFavStrategy.Value)
            {
                case eAddToFavorite.OK:
                    AddSelectedFavoritesToCurrentSet();
                    break;
                case eAddToFavorite.DONT_HAS_RIGHTS_TO_CHANGE_SHARED__CREATE_NEW:
                    CreateNewFavSet(PropertiesPresetController.eNewSetBasedOnCaption.SHARED);
                    break;
                case eAddToFavorite.CURRENT_IS_DEFAULT__CREATE_NEW:
                    CreateNewFavSet(PropertiesPresetController.eNewSetBasedOnCaption.DEFAULT);
                    break;
                case eAddToFavorite.DISABLED:

                    Debug.LogError("Unexpected behaviour");
                    break;
            }

            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Returns when the feature warning is shown. Otherwise it opens the batch popup only for
        /// exactly one selected attribute, preset to that attribute and its category, and
        /// committing creates the batch behind a blocking UI. With zero or several attributes
        /// nothing opens.
        /// </summary>
        private void OpenBatchCreateSearchSetsPopup()
        {
            if (HelperV5.TryShowNoEvvirelPlusWarning(UserText.SomeFeature_NoEvvirelPlusCaption))
            {
                return; // we dont have Plus
            }
            Action<SSet.BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult> onCommit = (SSet.BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult result) => 
            {
                var creator = new SSet.BatchSearchSetsCreator(result, SSet.BatchSearchSetsCreator.SourcePopup.Properties);
                creator.CreateBatch_WithBlockerUi();
            };

            var attribs = selection.GetSelectedAttribs();
            if (attribs.Count == 1)
            {
                var attrib = attribs.First().Attrib;

                var popup = Singleton<SSet.BatchCreateSearchSetsPopup>.Instance;
                popup.Open(onCommit);
                var nameType = new NameType(attrib.category_name, attrib.category_display_name);
                popup.SetSelectedProperty(nameType, attrib);
            }
        }

        /// <summary>
        /// Creates a preset from the current one plus the selected attributes, then clears the
        /// selection.
        /// </summary>
        private void CreateNewFavSet(PropertiesPresetController.eNewSetBasedOnCaption basedOn)
        {
            var attribs = selection.GetSelectedAttribs();
            PropertiesHelper.CreateNewPreset(basedOn, presetController.CurrentPreset, addAttribs: attribs);
            selection.ClearSelected(true);
        }

        /// <summary>
        /// Does nothing with no selection. Otherwise it adds the attributes to the current preset
        /// and pushes it, schedules a rebuild so the rows show as favorites, and clears the
        /// selection.
        /// </summary>
        private void AddSelectedFavoritesToCurrentSet()
        {
            var attribs = selection.GetSelectedAttribs();
            if (attribs.Any())
            {
                presetController.AddPropertyToCurrentPreset(attribs);
                presetController.TryUpdatePresets(new List<PropertiesPresetData> { presetController.CurrentPreset });
                SetDirty();
                selection.ClearSelected(true);
            }
        }

        private void Selection_OnSelectionChangeHandler()
        {
            RefreshCategoryIsSelectedState();
        }

        #endregion Callbacks

        /// <summary>
        /// Combines the category states: foundAll means some row is selected, foundNone means some
        /// row is not, and PARTIALLY sets both. [ALL, NONE] or any PARTIALLY gives PARTIALLY, all
        /// ALL gives ALL, and all NONE or no categories gives NONE. The result also sets the
        /// select-all button's state.
        /// </summary>
        private void RefreshCategoryIsSelectedState()
        {
            var foundAll = false;
            var foundNone = false;
            foreach (var c in categories)
            {
                c.RefreshSelectedState();
                var selectionState = c.selectionState;
                switch (selectionState)
                {
                    case SelectionState.ALL:
                        foundAll = true;
                        continue;
                    case SelectionState.NONE:
                        foundNone = true;
                        continue;
                    case SelectionState.PARTIALLY:
                        foundAll = true;
                        foundNone = true; 
                        continue;
                }
            }

            if (!foundAll)
            {
                selection.allSelectionState = SelectionState.NONE;
            }
            else if (!foundNone)
            {
                selection.allSelectionState = SelectionState.ALL;
            }
            else
            {
                selection.allSelectionState = SelectionState.PARTIALLY;
            }
            Viewer.SelectAllBtn.SetState((int)selection.allSelectionState);            
        }

        /// <summary>
        /// Reused option buffer, cleared and refilled on each menu refresh.
        /// </summary>
        private List<DropdownOptions> dropdownOptionsList = new List<DropdownOptions>();
        private List<DropdownOptions> searchSetOptions;
        /// <summary>
        /// Chooses one of three menus. With 3D objects selected, it builds the full menu when rows
        /// are selected and a smaller one when none are. With no 3D selection, only the manage and
        /// favorites-editor entries remain.
        /// </summary>
        private void RefreshContextMenu()
        {
            var dropdown = Viewer.PropRightClickMenu;
            dropdownOptionsList.Clear();

            if (RuntimeProperties.Instance.HasAny3dObjectSelected.Value)
            {
                if (selection.Count > 0)
                {
                    BuildDefaultContextMenu();
                }
                else
                {
                    BuildNoneSelectedContextMenu();
                }
            }
            else
            {
                BuildNoneSelectedItemsIn3DContextMenu();
            }

            dropdown.SetOptions(dropdownOptionsList);
            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Builds the options in groups 0 to 4. The favorites entry reads Remove only when every
        /// selected row is a favorite, changes are allowed and the preset can be managed. Otherwise
        /// it reads Add and takes hasRightsToChangeProject as its last argument.
        /// </summary>
        private void BuildDefaultContextMenu()
        {
            var hasRightsToChangeProject = !LoadedProject.AllChangeOperationsDisabled();
            var isSelectionContainsOnlyFavProps = selection.AreAllSelectedPropsFavorite();
            var hasRightsToChangePreset = presetController.CanManageCurrentPreset;
            var isAddedToFavoriteEnabled = hasRightsToChangeProject && isSelectionContainsOnlyFavProps && hasRightsToChangePreset;
            var isSelectionContainsOnlyOneItem = selection.Count == 1;

            int groupID = 0;
            // The Edit entry appears only for a single selected editable property. Its closure
            // captures that presenter and uses the menu's last clicked element as the anchor.
            if (isSelectionContainsOnlyOneItem)
            {
                var selectedProperties = selection.GetSelectedProperties();
                if (selectedProperties.Count == 1 && selectedProperties[0].CanEditProperty)
                {
                    dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_EditCustomProperty, null, null, () =>
                    {
                        OpenEditPropertyFromContextMenu(selectedProperties[0], Viewer.PropRightClickMenu.LastClickedElement);
                    }, groupID));
                }
            }

            if (isAddedToFavoriteEnabled)
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_RemoveFromFavorites, null, null, RemoveFromFavorite, 0, hasRightsToChangeProject));
            }
            else
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_AddToFavorites, null, null, AddToFavorite, 0, hasRightsToChangeProject));
            }

            groupID = 1;
            // The search-set entries follow isFindObjectsButtonEnabled, and batch creation also
            // requires a single selection, matching the check in OpenBatchCreateSearchSetsPopup.
            dropdownOptionsList.AddRange(new DropdownOptions[] {
                    new DropdownOptions(UserText.Properties_CreateNewSearch, null, null, ()=> SearchSetDropdown_CreateNewSearchSet(), groupID, isFindObjectsButtonEnabled.Value),
                    new DropdownOptions(UserText.Properties_AddToCurrentSearch, null, null, ()=> SearchSetDropdown_AddToCurrentSearchSet(), groupID, isFindObjectsButtonEnabled.Value),
                    new DropdownOptions(UserText.Properties_FindTheSameProperties, null, null, ()=> SearchSetDropdown_FindSameProperties(), groupID, isFindObjectsButtonEnabled.Value),
                    new DropdownOptions(UserText.Properties_BatchCreateSearchSets, null, null, ()=> OpenBatchCreateSearchSetsPopup(), groupID, isFindObjectsButtonEnabled.Value && isSelectionContainsOnlyOneItem),
                });

            groupID = 2;
            dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_CopyAll, null, null, CMCopyAll, groupID, true));
            dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_CopyRows, null, null, CMCopyRows, groupID, true));
            // Copy Value needs exactly one selection, the same check CMCopyValue repeats.
            if (isSelectionContainsOnlyOneItem) dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_CopyValue, null, null, CMCopyValue, groupID, true));

            groupID = 3;
            // Export is left out on tablets.
            if (!RuntimePropertiesShared.IsTablet.Value)
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_ExportToCSV, null, null, CMExportToCSV, groupID, true));

            groupID = 4;

            if (RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value)
            {
                AddCustomPropertyOptionToContextMenu(groupID);
            }

            if (RuntimeProperties.Instance.IsManageObjectPropertiesEnabled.Value)
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_ManageCustomProperties, null, null, CMManageCustomProperties, groupID, !isManageCustomPropsDisabled));
            }

            if (HasRightsToChangePresets)
            {
                dropdownOptionsList.Add(new DropdownOptions(OpenFavoritePropertyEditorCaption, null, null, CMShowFavoritePropertyEditor, groupID, true));
            }

        }

        /// <summary>
        /// Reached only when 3D objects are selected, so Copy All gets true here; all entries share
        /// group 0.
        /// </summary>
        private void BuildNoneSelectedContextMenu()
        {
            dropdownOptionsList.Add(new DropdownOptions( UserText.Properties_CopyAll, null, null, CMCopyAll, 0, RuntimeProperties.Instance.HasAny3dObjectSelected.Value));
            if (RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value)
            {
                AddCustomPropertyOptionToContextMenu(0);
            }
            if (RuntimeProperties.Instance.IsManageObjectPropertiesEnabled.Value)
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_ManageCustomProperties, null, null, CMManageCustomProperties, 0, !isManageCustomPropsDisabled));
            }
            if (HasRightsToChangePresets)
            {
                dropdownOptionsList.Add(new DropdownOptions(OpenFavoritePropertyEditorCaption, null, null, CMShowFavoritePropertyEditor, 0, true));
            }
        }

        /// <summary>
        /// Removal is offered only when every selected row is a user property, so three selected
        /// rows with two user properties hide it. In LastInteracted mode with more than one
        /// selected entity, add and remove each come as an all-selected and a last-interacted
        /// variant.
        /// </summary>
        void AddCustomPropertyOptionToContextMenu(int groupID)
        {
            var userProperties = selection.GetSelectedUserProperties();
            var canEditCustomProperty = RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value && selection.Count > 0 && selection.Count == userProperties.Count;

            if(currentMode == DrawPropertiesMode.LastInteracted && GetCountOfSelectedEntities() > 1)
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.GetLocalizedString("Properties.AddCustomProperty.ToAllSelected"), null, null, CMAddCustomPropertyToSelectedEntities, groupID));
                dropdownOptionsList.Add(new DropdownOptions(UserText.GetLocalizedString("Properties.AddCustomProperty.ToLastSelected"), null, null, CMAddCustomPropertyToLastInteractedEntity, groupID));
                if (canEditCustomProperty)
                {
                    var format = string.Format(UserText.Properties_DeleteCustomProperties, userProperties.Count) ;
                    // The remove captions append the target in parentheses to the caption
                    // formatted with the count of user properties.
                    var toAllCaption = format + ("(" + UserText.Properties_AddCustomProperty_ToAllSelected + ")");
                    var toLastInteractedCaption = format + ("(" + UserText.Properties_AddCustomProperty_ToLastInteracted + ")");
                    dropdownOptionsList.Add(new DropdownOptions(toAllCaption, null, null, () => CMRemoveCustomPropertiesFromSelectedEntities(userProperties), groupID));
                    dropdownOptionsList.Add(new DropdownOptions(toLastInteractedCaption, null, null, () => CMRemoveCustomPropertiesFromLastInteractedEntity(userProperties), groupID));
                }
            }
            else
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_AddCustomProperty, null, null, CMAddCustomPropertyToSelectedEntities, groupID));
                if (canEditCustomProperty)
                {
                    var caption = string.Format(UserText.Properties_DeleteCustomProperties, userProperties.Count);
                    dropdownOptionsList.Add(new DropdownOptions(caption, null, null, () => CMRemoveCustomPropertiesFromSelectedEntities(userProperties), groupID));
                }
            }
        }

        private void BuildNoneSelectedItemsIn3DContextMenu()
        {
            if (RuntimeProperties.Instance.IsManageObjectPropertiesEnabled.Value)
            {
                dropdownOptionsList.Add(new DropdownOptions(UserText.Properties_ManageCustomProperties, null, null, CMManageCustomProperties, 0, !isManageCustomPropsDisabled));
            }
            if (HasRightsToChangePresets)
            {
                dropdownOptionsList.Add(new DropdownOptions(OpenFavoritePropertyEditorCaption, null, null, CMShowFavoritePropertyEditor, 0, true));
            }
        }

        /// <summary>
        /// Opens only when the view's menu button is interactable, and rebuilds the options first
        /// so they match the current selection.
        /// </summary>
        private void OpenContextMenu()
        {
            if (Viewer.ContextMenuBtn.interactable)
            {
                RefreshContextMenu();
                Viewer.PropRightClickMenu.OpenByMouse(null);
            }
        }

        private void CMShowFavoritePropertyEditor()
        {
            PresetEditorPresenter.Instance.Open(presetEditorConnector);
            return;
        }
        

        /// <summary>
        /// Acts as a toggle: if the value picker is open, it only closes it. Otherwise it sets the
        /// edit-button toggle for edit-button opens and gathers the selected entities. It passes
        /// the last interacted entity only in LastInteracted mode. On completion it refreshes when
        /// something changed, clears the buffer and resets the toggle.
        /// </summary>
        private void CMEditCustomProperty(PropertiesPropertyPresenter property, RectTransform openedByRt, ValuePickerDropdownController.OpenType openType)
        {   
            if(valuePickerDropdownController.IsOpen)
            {
                valuePickerDropdownController.Close();
            }
            else
            {
                property.SetEditButtonToggleState(openType == ValuePickerDropdownController.OpenType.ByEditButton);
                GetListOfSelectedEntities(entityListBuffer);

                EntityID? lastInteracted = null;
                if (currentMode == DrawPropertiesMode.LastInteracted)
                {
                    lastInteracted = SceneBuilder.Instance?.TreeModel?.LastInteracted;
                }
                Action<bool> onComplete = delegate(bool hasChanges) {
                    if (hasChanges)
                    {
                        OnRefreshCurrentPropertiesRequested?.Invoke();
                    }
                    entityListBuffer.Clear();
                    property.SetEditButtonToggleState(false);
                };
                valuePickerDropdownController.Open(entityListBuffer, lastInteracted, property.attribValue, openedByRt, openType, onComplete);
            }
        }

        private void CMManageCustomProperties()
        {
            LSingleton<ManageCustomProperties>.Instance.Open();
        }

        /// <summary>
        /// With no selected entities it opens the plain new-property dialog, with no completion
        /// callback and no refresh.
        /// </summary>
        private void CMAddCustomPropertyToSelectedEntities()
        {
            entityListBuffer.Clear();
            SceneBuilder.Instance?.TreeModel?.GetAllSelected(entityListBuffer);
            Action<bool> onComplete = delegate (bool hasChanges) {
                if (hasChanges)
                {
                    OnRefreshCurrentPropertiesRequested?.Invoke();
                }
                entityListBuffer.Clear();
            };
            if(entityListBuffer.Count == 0)
            {
                editPropertiesWindow?.CreateNewProperty();
                return;
            }
            editPropertiesWindow?.CreateNewPropertyForEntities(entityListBuffer, onComplete);
        }

        /// <summary>
        /// Does nothing when there is no last interacted entity.
        /// </summary>
        private void CMAddCustomPropertyToLastInteractedEntity()
        {
            var modelNodeId = SceneBuilder.Instance?.TreeModel?.LastInteracted;
            if (modelNodeId.HasValue)
            {
                entityListBuffer.Clear();
                entityListBuffer.Add(modelNodeId.Value);
                Action<bool> onComplete = delegate(bool hasChanges)
                {
                    if(hasChanges)
                    {
                        OnRefreshCurrentPropertiesRequested?.Invoke();
                    }
                    entityListBuffer.Clear();
                };
                editPropertiesWindow?.CreateNewPropertyForEntities(entityListBuffer, onComplete);
            }
        }

        /// <summary>
        /// Stops when no entity is selected, and the message differs for one entity and for
        /// several, e.g. 2 properties from 5 items. On confirm, each UserAttrib is deleted from
        /// every selected entity and rows with other attributes are skipped. The profiler is then
        /// told once about all removed attributes.
        /// </summary>
        private void CMRemoveCustomPropertiesFromSelectedEntities(List<PropertiesPropertyPresenter> properties)
        {
            entityListBuffer.Clear();
            SceneBuilder.Instance?.TreeModel?.GetAllSelected(entityListBuffer);
            if(entityListBuffer.Count == 0)
            {
                return;
            }
            var msg = entityListBuffer.Count > 1 ? string.Format(UserText.Properties_WishToDeleteCustomPropertiesFromSelectedItems, properties.Count, entityListBuffer.Count) : string.Format(UserText.Properties_WishToDeleteCustomPropertiesFromSelectedItem, properties.Count);
            
            // The callback reads entityListBuffer when the user confirms, so it relies on the
            // buffer still holding the selection gathered above.
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(msg, UserText.Delete, UserText.Cancel, delegate(bool value) {
                if (value)
                {
                    Statistics.AddStat(StatActionType.OBJECT_DELETE_CUSTOM_PROP_BY_USER, "objectCount", entityListBuffer.Count.ToString());
                    // The pooled list returns to ListPool when the using scope ends, after the
                    // profiler call.
                    using var attribs = ListPool<UserAttrib>.Get(out List<UserAttrib> removedAttribs);
                    foreach (var prop in properties)
                    {
                        UserAttrib att = prop.attribValue.Attrib as UserAttrib;
                        if(!ReferenceEquals(att, null))
                        {
                            SceneBuilder.Instance?.TreeModel?.Delete(entityListBuffer, att);
                            removedAttribs.Add(att);
                        }
                    }

                    if(removedAttribs.Count > 0)
                    {
                        AppearanceProfilerController.OnUserAttribsChanged(removedAttribs);
                    }
                    entityListBuffer.Clear();
                    OnRefreshCurrentPropertiesRequested?.Invoke();
                }
            });
        }

        /// <summary>
        /// The last interacted entity is read at confirm time, and nothing happens if there is none
        /// by then.
        /// </summary>
        private void CMRemoveCustomPropertiesFromLastInteractedEntity(List<PropertiesPropertyPresenter> properties)
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(string.Format(UserText.Properties_WishToDeleteCustomPropertiesFromLastInteracted, properties.Count), UserText.Delete, UserText.Cancel, delegate(bool value)
            {
                if (value)
                {
                    var modelNodeId = SceneBuilder.Instance?.TreeModel?.LastInteracted;
                    if (modelNodeId.HasValue)
                    {
                        Statistics.AddStat(StatActionType.OBJECT_DELETE_CUSTOM_PROP_BY_USER, "objectCount", "1");
                        using var attribs = ListPool<UserAttrib>.Get(out List<UserAttrib> removedAttribs);
                        foreach (var prop in properties)
                        {
                            UserAttrib att = prop.attribValue.Attrib as UserAttrib;
                            if (!ReferenceEquals(att, null))
                            {
                                SceneBuilder.Instance?.TreeModel?.Delete(modelNodeId.Value, att);
                                removedAttribs.Add(att);
                            }
                        }
                        if (removedAttribs.Count > 0)
                        {
                            AppearanceProfilerController.OnUserAttribsChanged(removedAttribs);
                        }
                        OnRefreshCurrentPropertiesRequested?.Invoke();
                    }
                }
            });
        }

        /// <summary>
        /// Leaves the list empty when there is no scene builder or tree model.
        /// </summary>
        private void GetListOfSelectedEntities(List<EntityID> entities)
        {
            entities.Clear();
            SceneBuilder.Instance?.TreeModel?.GetAllSelected(entities);
        }

        /// <summary>
        /// Returns 0 when there is no scene builder or tree model.
        /// </summary>
        private int GetCountOfSelectedEntities()
        {
            return SceneBuilder.Instance?.TreeModel?.CountSelected ?? 0;
        }

        /// <summary>
        /// Writes each category name followed by its rows, each row indented one space, with CRLF
        /// between lines. For example, it writes a line Walls, then the lines " Height: 3" and "
        /// Width: 2". A null name writes an empty line, and the favorites category comes first.
        /// </summary>
        private void CMCopyAll()
        {
            var str = new StringBuilder();
            foreach (var category in categories)
            {
                if (str.Length > 0) str.Append("\r\n");
                
                str.Append(category.Name ?? "");

                foreach(var prop in category.props)
                {
                    str.Append("\r\n " + GetPropsClipboardData(prop));
                }
            }

            ClipboardHelper.CopyTextToClipboard(str.ToString());
            Statistics.AddStat(StatActionType.PROPERTIES_PANEL_COPY_ALL);
        }

        /// <summary>
        /// Copies the selected rows in draw order, one per CRLF-separated line, with no category
        /// lines.
        /// </summary>
        private void CMCopyRows()
        {
            var str = new StringBuilder();
            foreach (var prop in GetAllSelectedProperties())
            {
                if (str.Length > 0) str.Append("\r\n");
                str.Append(GetPropsClipboardData(prop));
                
            }
            ClipboardHelper.CopyTextToClipboard(str.ToString());
            Statistics.AddStat(StatActionType.PROPERTIES_PANEL_COPY_ROWS);
        }

        /// <summary>
        /// Favorite rows include their category, because the favorites category holds rows from
        /// many categories: "Dimensions → Width: 200" against "Width: 200".
        /// </summary>
        private string GetPropsClipboardData(PropertiesPropertyPresenter prop)
        {
            if (prop.isFavorite)
            {
                return prop.propData.Category + " → " + prop.propData.Name + ": " + prop.Value;

            }
            else
            {
                return prop.propData.Name + ": " + prop.Value;
            }
        }

        /// <summary>
        /// Lazily walks the categories and their rows in draw order, yielding the selected rows.
        /// </summary>
        private IEnumerable<PropertiesPropertyPresenter> GetAllSelectedProperties()
        {
            foreach (var c in categories)
            {
                foreach (var p in c.props)
                {
                    if (p.IsSelected)
                    {
                        yield return p;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when the selection count is 1 and copies the first selected row's value; the
        /// statistic is recorded even if no row is copied.
        /// </summary>
        private void CMCopyValue()
        {
            if (selection.Count == 1)
            {
                var prop = GetAllSelectedProperties().ElementAt(0);
                if (prop != null)
                {
                    ClipboardHelper.CopyTextToClipboard(prop.Value);
                }
                
                Statistics.AddStat(StatActionType.PROPERTIES_COPY_SINGLE_VALUE);
            }
        }

        private void CMExportToCSV()
        {
            ExportToCSV();
            Statistics.AddStat(StatActionType.PROPERTIES_PANEL_EXPORT_TO_CSV);
        }

        /// <summary>
        /// The open type tells CMEditCustomProperty whether to set the edit button's toggle.
        /// </summary>
        void OpenEditPropertyFromContextMenu(PropertiesPropertyPresenter property, RectTransform openedByRt)
        {
            CMEditCustomProperty(property, openedByRt, ValuePickerDropdownController.OpenType.ByContextMenu);
        }

        void OpenEditPropertyFromEditButton(PropertiesPropertyPresenter property, RectTransform editButtonRt)
        {
            CMEditCustomProperty(property, editButtonRt, ValuePickerDropdownController.OpenType.ByEditButton);
        }

        /// <summary>
        /// Builds a fresh list of the four search-set actions, without enabled flags, and gives it
        /// to the view's dropdown.
        /// </summary>
        private void RefreshSearchSetDropdown()
        {
            searchSetOptions = new List<DropdownOptions>()
            {
                new DropdownOptions(UserText.Properties_CreateNewSearch, null, null, () => SearchSetDropdown_CreateNewSearchSet()),
                new DropdownOptions(UserText.Properties_AddToCurrentSearch, null, null, () => SearchSetDropdown_AddToCurrentSearchSet()),
                new DropdownOptions(UserText.Properties_FindTheSameProperties, null, null, () => SearchSetDropdown_FindSameProperties()),
                new DropdownOptions(UserText.Properties_BatchCreateSearchSets, null, null, () => OpenBatchCreateSearchSetsPopup()),
            };
            Viewer.SearchSetDropdown.SetOptions(searchSetOptions);
        }

        /// <summary>
        /// Each search-set action sends the selected attribute values to its event and records a
        /// statistic.
        /// </summary>
        private void SearchSetDropdown_CreateNewSearchSet()
        {
            var attribs = selection.GetSelectedAttribs();
            CreateNewSearchSetRequested?.Invoke(attribs);
            Statistics.AddStat(StatActionType.PROPERTIES_PANEL_CREATE_NEW_SEARCH_SET);
        }

        private void SearchSetDropdown_AddToCurrentSearchSet()
        {
            var attribs = selection.GetSelectedAttribs();
            AddToCurrentSearchSetRequested?.Invoke(attribs);
            Statistics.AddStat(StatActionType.PROPERTIES_PANEL_ADD_TO_CURRENT_SEARCH_SET);
        }

        private void SearchSetDropdown_FindSameProperties()
        {
            var attribs = selection.GetSelectedAttribs();
            FindSamePropRequested?.Invoke(attribs);
            Statistics.AddStat(StatActionType.PROPERTIES_PANEL_FIND_SAME_PROPERTIES);
        }

        #endregion Private

        /// <summary>
        /// The count label updates whether or not the layer is shown. Show-common appears with any
        /// selected item, and add-custom-property also needs the assign right. Import is always
        /// hidden, and the last-interacted layer shows exactly when an entity is given.
        /// </summary>
        private void ToggleMultiselectionLayer(bool value, EntityID? lastInteracted, int selectedCount)
        {
            Viewer.MultiselectionLayer.SetActive(value);
            Viewer.MultiselectionLabel.text = string.Format(UserText.Properties_ItemsSelectedMessage, selectedCount);

            var isAnyItemSelected = selectedCount > 0;
            Viewer.ShowCommonPropertiesBtn.gameObject.SetActive(isAnyItemSelected);
            Viewer.AddCustomPropertyBtn.gameObject.SetActive(isAnyItemSelected && RuntimeProperties.Instance.IsAssignObjectPropertiesEnabled.Value);
            Viewer.ImportFromXLSBtn.gameObject.SetActive(false);
            if (lastInteracted.HasValue)
            {
                Viewer.LastInteractedLayer.gameObject.SetActive(true);
            }
            else
            {
                Viewer.LastInteractedLayer.gameObject.SetActive(false);
            }
        }

        #region settings & scripting

        /// <summary>
        /// Registers Ctrl+A as select all; Consume runs these triggers.
        /// </summary>
        private void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                new TriggerData(
                    "Select all properties",
                    KeyCtrlAHandler,
                    new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)
                )
            };
        }

        private void KeyCtrlAHandler()
        {
            selection.SetIsSelectToAll(true);
        }

        #endregion settings & scripting

        #region input

        /// <summary>
        /// Hotkey triggers see each input first, and the same input also goes to the value picker
        /// while it is open.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);

            if (valuePickerDropdownController
                .IsOpen) //checking for IsActive instead of IsLinked is sufficient, because it is linked only when active
            {
                valuePickerDropdownController.Consume(inputData);
            }
        }

        /// <summary>
        /// Hotkey triggers built by InitHotkeys, which Consume passes to the strategy.
        /// </summary>
        private List<TriggerData> triggers;

        /// <summary>
        /// Adds nothing to the input log.
        /// </summary>
        public void Fill(Input2Log log)
        {
        }

        #endregion input
    }
}
