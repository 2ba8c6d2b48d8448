/*
 * Keeps one list of display-ready properties and pushes it to every registered facade, each shown
 * with a draw mode, the selected count and the last-interacted name. A current mode (default or
 * last-interacted) loads attribute values and hands them back through Context, which routes each
 * kind of result into RefreshPropertiesList. Scene events, user-property changes and scene loads
 * trigger a reload through the current mode. Unit settings reformat the existing values without
 * reloading them. Facade buttons switch modes, queue loaders or start an export. Tick reaches the
 * mode at most once per frame while a facade is active.
 */
using aux;
using settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using static ralveto.Project.Props5;

namespace Properties
{
    public class PropertiesController
    {
        /// <summary>
        /// Handle given to modes so they can publish results; each method picks the
        /// DrawPropertiesMode for one kind of result, and every copy reaches the same controller
        /// through its reference.
        /// </summary>
        public struct Context
        {
            public PropertiesController controller;

            /// <summary>
            /// An empty list rather than null, so the shared properties list is cleared and facades
            /// are told there is nothing to draw.
            /// </summary>
            public void SetIsNoItemsSelectedEnabled()
            {
                controller.RefreshPropertiesList(new List<AttribValue>(), DrawPropertiesMode.None);
            }
            public void ShowEntity(SceneBuilder.TreeModelResultAllProps prop)
            {
                controller.RefreshPropertiesList(prop.Props, DrawPropertiesMode.Single);
            }
            public void ShowLastInteractedEntity(SceneBuilder.TreeModelResultAllProps prop)
            {
                controller.RefreshPropertiesList(prop.Props, DrawPropertiesMode.LastInteracted);
            }
            /// <summary>
            /// Null skips building rows, so properties stays empty and facades get only the mode
            /// and the selected count.
            /// </summary>
            public void ShowMultyEntities()
            {
                controller.RefreshPropertiesList(null, DrawPropertiesMode.MultiSelection);
            }
            public void ShowCommonProps(SceneBuilder.TreeModelResultCommonAttribValues prop)
            {
                controller.RefreshPropertiesList(prop.Props, DrawPropertiesMode.Common);
            }
        }
        /// <summary>
        /// Refreshed from the tree model on each RefreshPropertiesList and replayed to facades
        /// applied later.
        /// </summary>
        int selectedCount = 0;
        /// <summary>
        /// Set only while ChangeCurrentMode closes the old mode and builds the new one, to detect a
        /// mode change started from inside that window.
        /// </summary>
        bool IsChangingState = false;

        /// <summary>
        /// One list instance, cleared and refilled in place, and passed as the same object to every
        /// facade.
        /// </summary>
        List<PropertyData> properties = new List<PropertyData>();
        private int lastOnTickCalled;
        private IPropMode currentMode;
        private Context context;

        private List<PropertiesFacade> facades = new List<PropertiesFacade>();

        /// <summary>
        /// Shared by all facades through ApplyOpenedCategoriesContainer, so a category opened in
        /// one stays open in the others; the favorites category starts open.
        /// </summary>
        HashSet<string> openedCategories;
        public DrawPropertiesMode propDrawMode;
        private string lastInteractedName;

        /// <summary>
        /// Static registry with one facade per location, replaced by a new empty dictionary each
        /// time a controller is constructed.
        /// </summary>
        private static Dictionary<PropertiesFacadeLocationEnum, PropertiesFacade> propsFacadesDict;

        SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
        public bool IsAnyFacadeActive { get { foreach(PropertiesFacade x in facades) { if(x.IsActive) return true; } return false; }}

        /// <summary>
        /// Context is built first because the modes created later receive it; the singletons
        /// subscribed to here are dereferenced without null checks, so they must exist before
        /// construction. No mode exists until a scene loads or a mode button is pressed.
        /// </summary>
        public PropertiesController()
        {
            context = new Context()
            {
                controller = this
            };

            InitSettingsObserver();

            openedCategories = new HashSet<string> { UserText.Properties_Favorite };

            SceneBuilder.OnChangedAliasEvvirelName += SceneBuilder_OnChangeAliasEvvirelName;
            SceneBuilder.OnChangedVisualState += ChangeSelectionStateHandler;

            UserPropertiesManager.Instance.OnUserPropsChanged += RefreshEntities;

            SceneLoader.Instance.SceneLoaded += RefreshOnSceneLoaded;

            propsFacadesDict = new Dictionary<PropertiesFacadeLocationEnum, PropertiesFacade>();
        }

        /// <summary>
        /// Every applied facade forwards its own OnTick here, so with two facades this runs twice
        /// per frame; the frame number makes only the first call reach the mode.
        /// </summary>
        public void Tick()
        {
            //prevent double call in one frame
            if (IsAnyFacadeActive && lastOnTickCalled != Time.frameCount)
            {
                lastOnTickCalled = Time.frameCount;
                currentMode?.Tick();
            }
        }

        /// <summary>
        /// A second facade for an occupied location is logged and rejected before any event is
        /// subscribed, so handlers are never attached twice; an accepted facade immediately
        /// receives the current rows, mode and name.
        /// </summary>
        public void ApplyFacade(PropertiesFacade facade)
        {
            if (propsFacadesDict.ContainsKey(facade.CurrentFacadeLocation))
            {
                Debug.LogError($"Already has facade with {facade.CurrentFacadeLocation} location");
                return;
            }
            propsFacadesDict[facade.CurrentFacadeLocation] = facade;

            facades.Add(facade);
            facade.ApplyOpenedCategoriesContainer(openedCategories);

            facade.OnExportToXlsBtnClicked += ExportToXLS;
            facade.OnShowCommonPropertiesBtnClicked += Facade_OnShowCommonPropertiesBtnClicked;
            facade.OnExitCommonPropsBtnClicked += Facade_OnExitCommonPropsBtnClicked;
            facade.OnShowLastInteractedBtnClicked += Facade_OnShowLastInteractedBtnClicked;
            facade.OnExitLastInteractedModeBtnClicked += Facade_OnExitLastInteractedModeBtnClicked;
            facade.OnTick += Tick;

            facade.OnRefreshCurrentPropertiesRequested += Facade_OnRefreshCurrentPropertiesRequested;

            ApplyCurrentDataToFacade(facade);
        }

        private void ApplyCurrentDataToFacade(PropertiesFacade facade)
        {
            // A last-interacted entity that is no longer selected, as after a reload, is sent as
            // null so the facade does not highlight it.
            EntityID? lastInteractedEntityID = SceneBuilder.Instance?.TreeModel?.LastInteracted;
            if (lastInteractedEntityID != null)
            {
                //not contains selcted entitities after reload
                if (!SceneBuilder.Instance.TreeModel.GetIsSelected(lastInteractedEntityID.Value))
                {
                    lastInteractedEntityID = null;
                }
            }

            facade.ShowProperties(properties, propDrawMode, lastInteractedEntityID, selectedCount);
            facade.SetLastInteractedName(lastInteractedName, selectedCount);
        }

        /// <summary>
        /// A location with no registered facade falls back to TrySpawnFacade; a facade found that
        /// way is returned but not stored in the registry.
        /// </summary>
        public static PropertiesFacade GetFacade(PropertiesFacadeLocationEnum loc)
        {
            PropertiesFacade facade = null;
            propsFacadesDict.TryGetValue(loc, out facade);
            if (facade == null)
            {
                //we tring to found facade in startup/loading screen
                facade = TrySpawnFacade(loc);
            }
            return facade;
        }
        /// <summary>
        /// Only the Main location resolves to a scene-screen singleton; any other location yields
        /// null.
        /// </summary>
        private static PropertiesFacade TrySpawnFacade(PropertiesFacadeLocationEnum loc)
        {
            PropertiesFacade facade = null;
            if (loc == PropertiesFacadeLocationEnum.Main)
                facade = Singleton<PropertiesFacadeSceneScreen>.Instance;

            return facade;
        }

        public void RefreshCurrentPropertiesRequest_Handler()
        {
            RefreshEntities();
        }

        private void Facade_OnRefreshCurrentPropertiesRequested()
        {
            RefreshEntities();
        }

        private void Facade_OnExitLastInteractedModeBtnClicked()
        {
            EnterToDefaultMode();
        }

        private void Facade_OnShowLastInteractedBtnClicked()
        {
            EnterToLastInteractedMode();
        }

        private void Facade_OnExitCommonPropsBtnClicked()
        {
            // Returns to the multi-selection view without changing the current mode or reloading
            // anything.
            RefreshPropertiesList(null, DrawPropertiesMode.MultiSelection);
        }

        private void Facade_OnShowCommonPropertiesBtnClicked()
        {
            // The loader reports through context.ShowCommonProps, so its result arrives as a
            // Common-mode refresh.
            currentMode.AddLoader(new LoadCommonProps(context.ShowCommonProps));
        }


        public void RefreshEntities()
        {
            currentMode?.ReloadProps();
        }
        /// <summary>
        /// Example: with three entities selected and a last-interacted entity that was deselected,
        /// facades get the new rows, mode, a null entity and a count of 3.
        /// </summary>
        public void RefreshPropertiesList(List<AttribValue> attValues, DrawPropertiesMode propMode)
        {
            // Without a scene builder nothing is changed, and the previous rows and mode stay as
            // they were.
            if (SceneBuilder.Instance == null)
                return;

            selectedCount = SceneBuilder.Instance.TreeModel.CountSelected;
            propDrawMode = propMode;

            properties.Clear();

            if (attValues != null)
            {
                foreach (var item in attValues)
                {
                    properties.Add(new PropertyData(item));
                }
            }

            EntityID? lastInteractedEntityID = SceneBuilder.Instance.TreeModel.LastInteracted;

            if (lastInteractedEntityID != null)
            {
                //not contains selcted entitities after reload
                if (!SceneBuilder.Instance.TreeModel.GetIsSelected(lastInteractedEntityID.Value))
                {
                    lastInteractedEntityID = null;
                }
            }

            // Every facade receives the same list and entity, so all views stay in step.
            foreach (PropertiesFacade item in facades)
            {
                item.ShowProperties(properties, propMode, lastInteractedEntityID, selectedCount);
                item.SetLastInteractedName(lastInteractedName, selectedCount);
            }
        }

        /// <summary>
        /// A scene load always switches to last-interacted mode, which reloads properties before
        /// the facades run their own refresh.
        /// </summary>
        public void RefreshOnSceneLoaded()
        {
            EnterToLastInteractedMode();
            foreach (PropertiesFacade facade in facades)
            {
                facade.RefreshOnSceneLoaded();
            }
        }

        /// <summary>
        /// Static entry point; the refresh after a successful dialog goes through the LSingleton
        /// instance rather than a particular controller. The dialog opens only when at least one
        /// entity is selected, and the buffer is cleared whatever the dialog result.
        /// </summary>
        public static void AddCustomPropertyToSelectedEntities()
        {
            SceneBuilder.ITreeModel treeModel = SceneBuilder.Instance?.TreeModel;
            if (treeModel != null)
            {
                List<EntityID> entityListBuffer = new List<EntityID>();
                treeModel.GetAllSelected(entityListBuffer);

                Action<bool> OnDCreatePropForEntitiesResultHandler = (bool value) =>
                {
                    if (value == true)
                    {
                        LSingleton<PropertiesController>.Instance.RefreshCurrentPropertiesRequest_Handler();
                    }

                    entityListBuffer.Clear();
                };

                if (entityListBuffer.Count != 0)
                    SetUserPropertyDialogLogic.Instance?.CreateNewPropertyForEntities(entityListBuffer, OnDCreatePropForEntitiesResultHandler);
            }
        }

        void SceneBuilder_OnChangeAliasEvvirelName()
        {
            RefreshEntities();
        }

        ApplicationOptions CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        /// <summary>
        /// Linear, angular and precision changes all lead to RefreshPropertiesUnitsAtAll; a UI
        /// scale change is only forwarded to the facades.
        /// </summary>
        void InitSettingsObserver()
        {
            CurrentSettings.LinearUnits.OnChanged += CurrentSettings_OnUnitsChanged;
            CurrentSettings.AngularUnits.OnChanged += CurrentSettings_FindItemsAngularUnitsChanged;
            CurrentSettings.DecimalPrecision.OnChanged += CurrentSettings_FindItemsDecimalPrecisionChanged;
            CurrentSettings.FractionPrecision2.OnChanged += CurrentSettings_FindItemsFractionPrecisionChanged;
            CurrentSettings.UIScale.OnChanged += CurrentSettings_OnUIScaleWasChanged;
        }

        private void CurrentSettings_OnUIScaleWasChanged(UIScaleEnum scale)
        {
            facades.ForEach(f => f.OnUIScaleChangeHandler());
        }

        void CurrentSettings_FindItemsFractionPrecisionChanged(FeetAccuracyEnum feetAcuracy)
        {
            RefreshPropertiesUnitsAtAll();
        }

        void CurrentSettings_FindItemsDecimalPrecisionChanged(MeterAccuracyEnum meterAccuracy)
        {
            RefreshPropertiesUnitsAtAll();
        }

        void CurrentSettings_FindItemsAngularUnitsChanged(AngularUnitsEnum units)
        {
            RefreshPropertiesUnitsAtAll();
        }

        void CurrentSettings_OnUnitsChanged(UnitsEnum units)
        {
            RefreshPropertiesUnitsAtAll();
        }

        /// <summary>
        /// Reformats each row's Value from its stored attribute and then lets facades redraw,
        /// without asking the mode to reload.
        /// </summary>
        void RefreshPropertiesUnitsAtAll()
        {
            foreach (var prop in properties)
            {
                prop.RefreshDispalyUnits();
            }
            foreach (PropertiesFacade facade in facades)
            {
                facade.RefreshDisplayUnits();
            }
        }

        /// <summary>
        /// The exported entities depend on the draw mode: LastInteracted exports the
        /// last-interacted entity or, failing that, a single selected entity; Single and Common
        /// export the first selected entity; None and MultiSelection export nothing, so no
        /// operation is queued.
        /// </summary>
        private void ExportToXLS(List<ralveto.db.AttribBase> selectedAttribs)
        {
            if (SceneBuilder.Instance == null)
                return;

            var treeModel = SceneBuilder.Instance.TreeModel;
            var entities = new List<EntityID>();
            if (this.propDrawMode == DrawPropertiesMode.LastInteracted)
            {
                var lastInteracted = SceneBuilder.Instance.TreeModel.LastInteracted;
                if (lastInteracted != null)
                {
                    entities.Add(lastInteracted.Value); // Correctly export props for last clicked entity (selected or unselected).
                }
                else if (treeModel.CountSelected == 1) // This case may happen when we just loaded the model. In this case "LastClicked" will be null because will not load prop values (that is a great optimization when loading huge models).
                {
                    treeModel.GetSelected(entities, 0, 1); // Export props for selected entity.
                }
            }
            else if (this.propDrawMode == DrawPropertiesMode.Single || this.propDrawMode == DrawPropertiesMode.Common)
            {
                treeModel.GetSelected(entities, 0, 1); // Normal case - take selected enitity.
            }

            if (entities.Count > 0)
            {
                // The export runs as a queued threading operation that captures the entities list
                // built above.
                SceneOperationsQueue.Instance.EnqueueThreadingOperation("Export properties to Csv", (CancellationToken cancelToken) =>
                {
                    return SceneBuilder.Instance.TreeModel.ExportEntitiesToCsv(entities, selectedAttribs);
                });
            }
        }

        /// <summary>
        /// The new mode reloads its properties before it becomes current, and ChangeCurrentMode
        /// activates it afterwards.
        /// </summary>
        private void EnterToDefaultMode()
        {
            ChangeCurrentMode(() =>
            {
                var newMode = new DefaultMode(context);
                newMode.ReloadProps();
                return newMode;
            });
        }

        private void EnterToLastInteractedMode()
        {
            ChangeCurrentMode(() =>
            {
                var newMode = new LastInteractedMode(context);
                newMode.ReloadProps();
                return newMode;
            });
        }

        /// <summary>
        /// The old mode is closed before the getter builds its replacement. A recursive change is
        /// only logged and still goes ahead. The flag is cleared before Activate, so Activate can
        /// start another mode change without triggering the log.
        /// </summary>
        private void ChangeCurrentMode(Func<IPropMode> modeGetter)
        {
            if (IsChangingState)
            {
                Debug.LogError("Change ISectionMode recursive");
            }
            IsChangingState = true;

            currentMode?.Close();
            currentMode = modeGetter.Invoke();

            IsChangingState = false;
            currentMode.Activate();
        }

        public void SetLastInteractedName(string name)
        {
            lastInteractedName = name;
        }

        /// <summary>
        /// Updates the last-interacted name when that entity changes, and reloads properties on
        /// selection or last-interacted changes. In Common mode it reacts only when the selection
        /// changed or a last-interacted entity exists.
        /// </summary>
        private void ChangeSelectionStateHandler(SceneBuilder.ChangedVisualState states)
        {
            void RefreshLastInteracted()
            {
                if (treeModel != null)
                {
                    if (treeModel.LastInteracted != null)
                    {
                        // "Unknown" is the name used when the tree model cannot resolve one.
                        string lastInteractedName = treeModel.GetEvvirelName(treeModel.LastInteracted.Value, "Unknown");
                        SetLastInteractedName(lastInteractedName);
                    }
                }
            }
            bool CanReact()
            {
                if (propDrawMode != DrawPropertiesMode.Common)
                {
                    return true;
                }

                if (states.Selection)
                {
                    return true;
                }
                // treeModel is non-null here because CanReact is called only inside the null check
                // below.
                if (treeModel.LastInteracted != null)
                {
                    return true;
                }

                return false;
            }

            if (treeModel != null)
            {
                if (states.LastInteracted)
                {
                    RefreshLastInteracted();
                }
                if (states.Selection || states.LastInteracted)
                {
                    if (CanReact())
                        RefreshEntities();
                }
            }
        }
    }
}
