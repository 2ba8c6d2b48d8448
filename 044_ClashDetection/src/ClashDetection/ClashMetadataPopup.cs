/*
 * Runs a popup that chooses which metadata categories a clash test collects (level, area, grids,
 * zone, room and space), plus a collect-all switch. Open copies the test customization's metadata
 * flags into the toggles as user values and then applies collect-all. When collect-all is on,
 * every toggle is forced on and locked, but the user's own choices are remembered. The level, grid
 * and zone toggles each show a warning that compares the test's saved models with the current
 * project settings. Each of these has an edit button that opens the matching settings popup and
 * checks the warning again afterward. Closing passes a Result to the callback, built from the
 * remembered user values and the level and grid models captured on Open.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

using aux;
using static ralveto.Project.Props5.Search;

using ClashDetection.GroupingPopupComponents;

namespace ClashDetection
{
    public class ClashMetadataPopup : WizardWindow
    {
        public static ClashMetadataPopup Instance => Singleton<ClashMetadataPopup>.Instance;

        [SerializeField] private ClashMetadataPopupView view;
        protected override PopupBaseView baseView => view;

        private IClashesTest currentTest;
        private IClashesTestCustomization customization;
        /// <summary>
        /// Tracks whether the current user may add clash metadata; the zone edit button appears
        /// only while it is true.
        /// </summary>
        private ProjectRightsObserver changeMetadataRightsObs =
            new ProjectRightsObserver(vim.Marker.OP.eClashAddMetadata);

        /// <summary>
        /// Set by Open; it controls interactivity, Cancel visibility, the edit buttons and whether
        /// OK returns data.
        /// </summary>
        private bool isEditMode;

        private Action<Result> callback;

        private List<ToggleWrapper> toggles;
        private ClashesTestLevelModel levelModel;
        private ClashesTestGridModels gridModels;

        protected override void Awake()
        {
            base.Awake();

            changeMetadataRightsObs.Awake();
            // Rights can change while the popup is open, so the zone warning and its edit button
            // are recomputed on each change.
            changeMetadataRightsObs.OnChanged += (_) => RefreshEvvirelZonesWarning();

            // Only level, grids and zone carry warning refreshers; the other entries pass null, so
            // refreshing their warnings does nothing. The list must exist before Open, because
            // SetIsEditMode iterates it.
            toggles = new List<ToggleWrapper>
            {
                new ToggleWrapper(view.FieldLevel, RefreshLevelWarning),
                new ToggleWrapper(view.FieldArea, null),
                new ToggleWrapper(view.FieldGrids, RefreshGridWarning),
                new ToggleWrapper(view.FieldEvvirelZone, RefreshEvvirelZonesWarning),
                new ToggleWrapper(view.FieldRoom, null),
                new ToggleWrapper(view.FieldSpace, null),
            };

            // Each click inverts the displayed value and passes it through the setter, which
            // records it as the user's choice.
            view.CheckboxCollectAllMetadata.OnToggleButtonClicked += () =>
                SetCollectAllMetadataCheckboxValue(!view.CheckboxCollectAllMetadata.Value);

            view.FieldLevel.OnToggleButtonClicked += () => SetLevelToggleValue(!view.FieldLevel.Value);
            view.FieldArea.OnToggleButtonClicked += () => SetAreaToggleValue(!view.FieldArea.Value);
            view.FieldGrids.OnToggleButtonClicked += () => SetGridToggleValue(!view.FieldGrids.Value);
            view.FieldEvvirelZone.OnToggleButtonClicked += () => SetZoneToggleValue(!view.FieldEvvirelZone.Value);
            view.FieldRoom.OnToggleButtonClicked += () => SetRoomToggleValue(!view.FieldRoom.Value);
            view.FieldSpace.OnToggleButtonClicked += () => SetSpaceToggleValue(!view.FieldSpace.Value);

            view.FieldLevel.OnEditButtonClicked += OnRequestEditLevelHandler;
            view.FieldEvvirelZone.OnEditButtonClicked += OnRequestEditZoneHandler;
            view.FieldGrids.OnEditButtonClicked += OnRequestEditGridHandler;
        }

        public void Open(IClashesTest test, bool editMode, Action<Result> callback, bool isWizardMode = false)
        {
            this.callback = callback;
            currentTest = test;

            // Edit mode is applied before the toggle values so the warning refreshes below see the
            // right isEditMode when deciding on the edit buttons.
            SetIsEditMode(editMode);

            customization = test.Revision.Customization;

            var metadata = customization.ClashMetadata;
            levelModel = customization.LevelModel;
            gridModels = customization.GridModels;

            // Guarantees a non-null grid list in the models handed back in Result.
            if (gridModels.LinkIdNameds == null)
            {
                gridModels.LinkIdNameds = new List<ralveto.Project.Props5.EntityIdNamed>();
            }

            SetLevelToggleValue(metadata.IsLevel);
            SetRoomToggleValue(metadata.IsRoom);
            SetSpaceToggleValue(metadata.IsSpace);
            SetZoneToggleValue(metadata.IsZone);
            SetAreaToggleValue(metadata.IsArea);
            SetGridToggleValue(metadata.IsGrid);
            // Collect-all is applied last. When it is off, it restores the user values just
            // written; when it is on, it overrides how they are shown without losing them.
            SetCollectAllMetadataCheckboxValue(metadata.CollectAll);

            SetIsActive(true);
            RefreshWizardState(isWizardMode);
            RefreshClashTestCaptionInTitle(view.TitleClashTestName, test.Name, isWizardMode);
        }

        protected override void RefreshWizardState(bool isWizard)
        {
            base.RefreshWizardState(isWizard);

            // Called after SetIsEditMode in Open, so this decides the final state: Cancel is
            // visible only outside the wizard and in edit mode, and OK is hidden in wizard mode.
            view.ButtonOk.gameObject.SetActive(!isWizard);
            view.ButtonCancel.gameObject.SetActive(!isWizard && isEditMode);
        }

        private void OnRequestEditLevelHandler()
        {
            ClashHelper.OpenClashTestLevelModelSettings(
                currentTest,
                RefreshLevelWarning);
        }

        private void OnRequestEditZoneHandler()
        {
            // The chosen zone search set is written to the project-wide visual settings and
            // applied, not to this test's customization; the warning is then recomputed against
            // it.
            var models = project.settings.VisualTabModelImpl.Instance;
            EvvirelZonePickerPopup.Instance.Open(models.Zones.SearchSetRef, (result) =>
            {
                if (!result.IsCanceled)
                {
                    var zonesModel = new project.settings.ZonesModel()
                    {
                        SearchSetRef = result.SetRef,
                    };

                    models.Zones = zonesModel;
                    models.ApplyChanges();

                    RefreshEvvirelZonesWarning();
                }
            });
        }

        private void OnRequestEditGridHandler()
        {
            var item = currentTest?.Revision?.Customization?.GridModels;

            // Grid data counts as present only when the test has a non-null, non-empty grid list.
            // Otherwise the grids popup starts with default tagging, no descriptors and a
            // proximity of 0.
            bool hasAnyGridData = item.HasValue
                && item.Value.LinkIdNameds != null
                && item.Value.LinkIdNameds.Count > 0;

            var gridTaggingType = hasAnyGridData ?
                (item.Value.IsStoreGridIntersectionsInProximity ? global::clashes.WayOfGridTaggingEnum.StoreGridIntersectionsInProximity : global::clashes.WayOfGridTaggingEnum.Default) :
                global::clashes.WayOfGridTaggingEnum.Default;

            var gridDescriptors = hasAnyGridData ? item.Value.LinkIdNameds : null;
            var within = hasAnyGridData ? item.Value.ProximityOfGridIntersections : 0.0f;

            // Converts the tagging choice back to a flag, so only
            // StoreGridIntersectionsInProximity becomes true. The test's grids are then updated
            // through the manager and the warning is checked again.
            Action<bool, global::clashes.WayOfGridTaggingEnum, float, List<ralveto.Project.Props5.EntityIdNamed>> callback =
                (custom, tagging, within, descriptors) =>
            {
                ClashTestsManager.Instance.SetClashTestGrids(
                currentTest,
                custom,
                tagging == global::clashes.WayOfGridTaggingEnum.StoreGridIntersectionsInProximity,
                within,
                descriptors);

                RefreshGridWarning();
            };

            GridsForClashPopup.Instance.Show(
                currentTest.Name,
                hasAnyGridData,
                gridTaggingType,
                within,
                gridDescriptors,
                callback);
        }

        private void SetIsEditMode(bool isEditMode)
        {
            this.isEditMode = isEditMode;

            // Outside edit mode, the collect-all checkbox and every category toggle become
            // read-only.
            view.CheckboxCollectAllMetadata.SetIsInteractable(isEditMode);
            toggles.ForEach(t => t.Toggle.SetIsInteractable(isEditMode));

            view.ButtonCancel.gameObject.SetActive(isEditMode);
        }

        private void SetCollectAllMetadataCheckboxValue(bool value)
        {
            if (value)
            {
                // Forcing on uses byUser false, so each toggle is shown on and locked while its
                // UserValue keeps the user's earlier choice. Warnings are refreshed because they
                // follow the displayed value.
                toggles.ForEach(t =>
                {
                    t.Toggle.SetIsInteractable(false);
                    t.Toggle.Refresh(true, false);

                    t.RefreshWarning();
                });
            }
            else
            {
                // Turning collect-all off unlocks the toggles only in edit mode and puts back each
                // remembered user value.
                toggles.ForEach(t =>
                {
                    t.Toggle.SetIsInteractable(isEditMode);
                    t.Toggle.RestoreUserValue();

                    t.RefreshWarning();
                });
            }

            view.CheckboxCollectAllMetadata.Refresh(value, true);
        }

        private void SetLevelToggleValue(bool value)
        {
            view.FieldLevel.Refresh(value, true);
            RefreshLevelWarning();
        }

        private void RefreshLevelWarning()
        {
            // Uses the displayed value, so a level forced on by collect-all also shows its
            // warning.
            bool isLevelToggleValue = view.FieldLevel.Value;
            string warningMessage = string.Empty;

            if (isLevelToggleValue)
            {
                var clashLevel = currentTest?.Revision?.Customization?.LevelModel.LinkIdNamed;
                var currentLevel = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;

                // Only the message part of the helper's result is used; an empty message means no
                // warning.
                warningMessage = ModelStateHelper.GetCantUseLevelsWarning(clashLevel, currentLevel).Item2;
            }

            // The edit button appears only in edit mode, and only when there is a problem to fix.
            bool isEditButtonEnabled = isEditMode && !string.IsNullOrEmpty(warningMessage);
            view.FieldLevel.SetIsEditButtonEnabled(isEditButtonEnabled);
            view.FieldLevel.RefreshWarning(!string.IsNullOrEmpty(warningMessage), warningMessage);
        }

        private void SetRoomToggleValue(bool value)
        {
            view.FieldRoom.Refresh(value, true);
        }

        private void SetSpaceToggleValue(bool value)
        {
            view.FieldSpace.Refresh(value, true);
        }

        private void SetZoneToggleValue(bool value)
        {
            view.FieldEvvirelZone.Refresh(value, true);
            RefreshEvvirelZonesWarning();
        }

        private void RefreshEvvirelZonesWarning()
        {
            bool zoneToggleValue = view.FieldEvvirelZone.Value;
            string warningMessage = string.Empty;

            bool showEditButton = false;

            var currentSearchSetRef = project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef;

            if (zoneToggleValue)
            {
                // Editing zones also requires the add-metadata right tracked by
                // changeMetadataRightsObs.
                bool checkRights = changeMetadataRightsObs.Value;
                warningMessage = ModelStateHelper.GetCantUseZonesWarning(currentSearchSetRef, true).Item2;
                showEditButton = checkRights && !string.IsNullOrEmpty(warningMessage) && this.isEditMode;
            }

            view.FieldEvvirelZone.SetIsEditButtonEnabled(showEditButton);
            view.FieldEvvirelZone.RefreshWarning(!string.IsNullOrEmpty(warningMessage), warningMessage);
        }

        private void SetAreaToggleValue(bool value)
        {
            view.FieldArea.Refresh(value, true);
        }

        private void SetGridToggleValue(bool value)
        {
            view.FieldGrids.Refresh(value, true);
            RefreshGridWarning();
        }

        private void RefreshGridWarning()
        {
            string warningMessage = string.Empty;
            bool showEditButton = false;

            GetGridCaptionAndEditButtonState(
                view.FieldGrids.Value,
                out warningMessage,
                out showEditButton);

            view.FieldGrids.SetIsEditButtonEnabled(showEditButton);
            view.FieldGrids.RefreshWarning(!string.IsNullOrEmpty(warningMessage), warningMessage);
        }

        /// <summary>
        /// Produces an empty caption when the toggle is off, which also hides the edit button.
        /// Otherwise the caption is the grid warning that compares the test's grid list with the
        /// current project grids.
        /// </summary>
        private void GetGridCaptionAndEditButtonState(bool toggleValue, out string caption, out bool showEditButton)
        {
            caption = string.Empty;
            if (toggleValue)
            {
                var clashGrids = currentTest?.Revision?.Customization?.GridModels.LinkIdNameds;
                var currentGrids = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;

                string warningMessage = ModelStateHelper.GetCantUseGridsWarning(clashGrids, currentGrids, true).Item2;

                caption = warningMessage;
            }

            showEditButton = isEditMode && !string.IsNullOrEmpty(caption);
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
            // Cancel always reports failure with no data.
            callback?.Invoke(new Result { SuccessResult = false });
        }

        protected override void OnCloseWithOkHandler()
        {
            SetIsActive(false);

            // In view-only mode, OK carries no data, so the caller has nothing to save.
            if (isEditMode)
            {
                callback?.Invoke(new Result
                {
                    SuccessResult = true,
                    Metadata = BuildMetadata(),
                    LevelMode = levelModel,
                    GridModels = gridModels,
                });
            }
            else
            {
                callback?.Invoke(new Result { SuccessResult = false });
            }
        }

        protected override void CloseWithWizardResult(ClashTestCreationWizard.WizardResult wizResult)
        {
            SetIsActive(false);

            var result = new Result
            {
                WizardResult = wizResult,
            };

            // Data is attached only when the wizard reports success; otherwise only WizardResult
            // is set.
            if (ClashTestCreationWizard.IsSuccess(wizResult))
            {
                result.Metadata = BuildMetadata();
                result.LevelMode = levelModel;
                result.GridModels = gridModels;
            }

            callback?.Invoke(result);
        }

        /// <summary>
        /// Saves the remembered user choices rather than the displayed state, so categories forced
        /// on by collect-all keep their individual settings alongside CollectAll.
        /// </summary>
        private SClashesTestClashMetadata BuildMetadata()
        {
            return new SClashesTestClashMetadata
            {
                CollectAll = view.CheckboxCollectAllMetadata.UserValue,
                IsLevel = view.FieldLevel.UserValue,
                IsRoom = view.FieldRoom.UserValue,
                IsZone = view.FieldEvvirelZone.UserValue,
                IsArea = view.FieldArea.UserValue,
                IsSpace = view.FieldSpace.UserValue,
                IsGrid = view.FieldGrids.UserValue,
            };
        }

        /// <summary>
        /// Pairs a toggle with its optional warning refresher so collect-all changes can update
        /// every row the same way.
        /// </summary>
        private struct ToggleWrapper
        {
            public EditableToggleWithWarning Toggle;
            private Action refreshWarningAction;

            public ToggleWrapper(EditableToggleWithWarning toggle, Action refreshWarning)
            {
                Toggle = toggle;
                refreshWarningAction = refreshWarning;
            }

            public void RefreshWarning()
            {
                refreshWarningAction?.Invoke();
            }
        }

        /// <summary>
        /// Result passed to the Open callback; Metadata and the model fields are filled only for a
        /// successful edit-mode OK or a successful wizard result.
        /// </summary>
        public struct Result
        {
            public bool SuccessResult;
            public ClashTestCreationWizard.WizardResult WizardResult;

            // Data
            public SClashesTestClashMetadata Metadata;
            public ClashesTestLevelModel LevelMode;
            public ClashesTestGridModels GridModels;
        }
    }
}
