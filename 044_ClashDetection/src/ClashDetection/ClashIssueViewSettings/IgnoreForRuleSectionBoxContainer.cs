/*
 * Drives the section box panel of the clash issue view settings, which switches between fitting
 * the box around the clash and fitting it to levels. In fit-to-clash mode, a DefaultBoxSizeField
 * edits the box size and the neighbouring-levels flag. In fit-to-level mode, the panel shows the
 * level model in use, a model the box extends to horizontally, and top and bottom offsets. Init
 * wires evented properties to the controls and must run first; SetClashTest then loads stored
 * settings and the project's loaded models, and FillSettings writes the state back.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using vim.SearchProto;
using aux;

using ClashesServiceProps = Evvirel.Clashes;
using project.settings;
using AppProfiler;
using System.Collections.Generic;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.TestPanel;

namespace ClashDetection.ClashIssueViewSettings
{
    [Serializable]
    public class SectionBoxContainer
    {
        [SerializeField]
        private DropdownButton selectModeButton;
        [SerializeField]
        private Text selectedModeCaption;

        [Space]
        [SerializeField]
        private GameObject fitToClashContainer;
        [SerializeField]
        private DefaultBoxSizeField boxSizeField;

        [Space]
        [SerializeField]
        private GameObject fitToLevelContainer;
        [SerializeField]
        private Text levelModelCaption;
        [SerializeField]
        private Button levelModelEditButton;
        [SerializeField]
        private GameObject levelModelWarningIcon;
        [SerializeField]
        private Text levelModelWarningCaption;
        [SerializeField]
        private DropdownButton horExtendsModelButton;
        [SerializeField]
        private Text horExtendsModelCaption;
        [SerializeField]
        private GameObject horExtendsModelWarning;
        [SerializeField]
        private GameObject horExtendsModelWarningCaptionContainer;
        [SerializeField]
        private Text topOffsetCaption;
        /// <summary>
        /// Created in Init rather than serialized, so it is null until Init runs.
        /// </summary>
        private CaptionWithUnits topOffsetCaptionRefresher;
        [SerializeField]
        private InputField topOffsetInputField;
        [SerializeField]
        private Text botOffsetCaption;
        private CaptionWithUnits botOffsetCaptionRefresher;
        [SerializeField]
        private InputField botOffsetInputField;

        private ClashTestDataWrapper clashTest;
        private EventedProperty<bool> fitToClashValue = new(false);

        private EventedProperty<bool> hasLevelModel = new();

        private EventedProperty<EntityIdNamed> selectedHorExtendsModel = new();
        /// <summary>
        /// Candidate extend-to models, filled by SetClashTest with All models as the first entry.
        /// It is null before that call and after Clear.
        /// </summary>
        private List<EntityIdNamed> models;
        private EventedProperty<bool> isHeightDefinedByNeighbourLevels = new();

        private EventedProperty<bool> canEdit = new(false);

        public IGetEventedProperty<bool> FitToClash => fitToClashValue;
        /// <summary>
        /// Assigned in Init; reading it before Init returns null.
        /// </summary>
        public IGetEventedProperty<bool> HasWarnings;

        public void Init()
        {
            topOffsetCaptionRefresher = new CaptionWithUnits(topOffsetCaption, "Section top offset");
            botOffsetCaptionRefresher = new CaptionWithUnits(botOffsetCaption, "Section bottom offset");

            fitToClashValue.SetHandlerAndCall(v =>
            {
                fitToClashContainer.SetActive(v);
                fitToLevelContainer.SetActive(!v);
                selectedModeCaption.text = v ? UserText.ClashDetection_FitToClash : UserText.ClashDetection_FitToLevel;
            });

            // The checkbox state follows this property. The field only reports clicks, and the
            // handler below flips the value.
            isHeightDefinedByNeighbourLevels.SetHandlerAndCall(v =>
            {
                boxSizeField.SetIsHeightDefinedByNeigboringLevels(v);
            });

            boxSizeField.OnCheckboxClicked += () =>
            {
                isHeightDefinedByNeighbourLevels.Value = !isHeightDefinedByNeighbourLevels.Value;
            };

            selectedHorExtendsModel.SetHandlerAndCall(m =>
            {
                RefreshExtendsModelCaption();
            });

            horExtendsModelButton.BeforeOpening += BuildSelectExtendModelsContextMenu;

            selectModeButton.BeforeOpening += BuildModeContextMenu;
            canEdit.SetHandlerAndCall(v =>
            {
                selectModeButton.interactable = v;
                boxSizeField.SetIsEditMode(v);
                levelModelEditButton.gameObject.SetActive(v);
            });

            // The extend model button and both offset fields are editable only when editing is
            // allowed and a usable level model was found.
            new AllTrueProps(canEdit, hasLevelModel).SetHandlerAndCall(v =>
            {
                horExtendsModelButton.interactable = v;
                topOffsetInputField.interactable = v;
                botOffsetInputField.interactable = v;
            });

            // True only in fit-to-level mode, while editing, and when either no level model can be
            // used or the extend model is empty. The extend model is also empty when a saved model
            // is not found among the loaded ones.
            HasWarnings = new AllTrueProps(
                new PropertyNot(fitToClashValue),
                canEdit,
                new AnyTrueProps(
                    new PropertyNot(hasLevelModel),
                    new PropertyPassCondition<EntityIdNamed>(
                        selectedHorExtendsModel,
                        model => model.IsEmpty
                    )
                )
            );

            levelModelEditButton.onClick.AddListener(StartEditLevelModel);
            topOffsetInputField.onEndEdit.AddListener(str =>
            {
                ClashDetectionDataHelper.InputFieldSetZeroOnNullValue(topOffsetInputField);
            });
            botOffsetInputField.onEndEdit.AddListener(str =>
            {
                ClashDetectionDataHelper.InputFieldSetZeroOnNullValue(botOffsetInputField);
            });
        }

        public void SetCanEdit(bool value)
        {
            canEdit.Value = value;
        }

        public void SetClashTest(ClashTestDataWrapper clashTest, ClashesServiceProps.SClashesTestIssueViewSettings viewSettings)
        {
            this.clashTest = clashTest;

            boxSizeField.SetClashTest(clashTest);
            boxSizeField.RefreshUnits();
            // The stored DefaultBoxSize is half the displayed size. A stored 5 shows as 10, and
            // FillSettings writes back 10 / 2 = 5. A stored 0.5 shows as 1, which SetValue raises
            // to the minimum of 2.
            boxSizeField.SetValue(viewSettings.DefaultBoxSize * 2);
            isHeightDefinedByNeighbourLevels.Value = viewSettings.HeightIsDefinedByNeigboringLevels;
            // The mode is fit to clash only when the stored enum says Clash; any other value shows
            // fit to level.
            fitToClashValue.Value = ClashHelperShared.SectionBoxFitAroundAsEnum(viewSettings) == ClashHelperShared.SectionBoxFitAround.Clash;
            // Sets hasLevelModel, which controls whether the extend model and offset controls are
            // editable.
            RefreshGetLevelModelCaptionAndWarning();

            models = HelperV5.GetProjectExistsAndLoadedModels();
            // All models is inserted first, so it heads the extend model dropdown.
            models.Insert(0, EntityIdNamed.AllModels);

            // Needs the models list filled above, because the saved model is looked up in it.
            RefreshExtendsModel(viewSettings);
            RefreshWithFeet(topOffsetInputField, viewSettings.SectionBoxTopOffset);
            RefreshWithFeet(botOffsetInputField, viewSettings.SectionBoxBotOffset);

            topOffsetCaptionRefresher.RefreshCaption();
            botOffsetCaptionRefresher.RefreshCaption();

            RefreshExtendsModelCaption();
        }

        public void FillSettings(ref ClashesServiceProps.SClashesTestIssueViewSettings viewSettings)
        {
            // Writes 0 for fit to clash and 1 for fit to level. Mode-specific fields are written
            // only for the active mode, while the offsets are written in both modes.
            viewSettings.SectionBoxFitAround = fitToClashValue.Value ? 0 : 1;
            if (fitToClashValue.Value)
            {
                viewSettings.DefaultBoxSize = boxSizeField.GetFeet() / 2;
                viewSettings.HeightIsDefinedByNeigboringLevels = isHeightDefinedByNeighbourLevels.Value;
            }
            else
            {
                SelectionStorageItemLIIL extendTo = default;
                // An empty entity id stores the default LIIL. Otherwise the scene converts the id;
                // if there is no scene instance, an error is logged and the incoming value is left
                // as it was.
                if (selectedHorExtendsModel.Value.EntityId.IsEmpty)
                {
                    viewSettings.SectionBoxExtendModelLIIL = default;
                }
                else if (SceneProps.Instance != null)
                {
                    SceneProps.Instance.GetSelectionStorageItemLIIL(selectedHorExtendsModel.Value.EntityId, out extendTo);
                    viewSettings.SectionBoxExtendModelLIIL = extendTo;
                }
                else
                {
                    Debug.LogError($"Can't get {nameof(SceneProps)}.{nameof(SceneProps.Instance)}");
                }
            }
            viewSettings.SectionBoxTopOffset = ClashDetectionDataHelper.StringToFeet(topOffsetInputField.text);
            viewSettings.SectionBoxBotOffset = ClashDetectionDataHelper.StringToFeet(botOffsetInputField.text);
        }

        public void Clear()
        {
            // After this, BuildSelectExtendModelsContextMenu has no list to read until
            // SetClashTest runs again.
            models = null;
        }

        private void BuildModeContextMenu()
        {
            var items = new List<DropdownOptions>()
            {
                new DropdownOptions(UserText.ClashDetection_FitToClash, action: () => fitToClashValue.Value = true),
                new DropdownOptions(UserText.ClashDetection_FitToLevel, action: () => fitToClashValue.Value = false)
            };
            selectModeButton.LinkedDropdown.SetOptions(items);
        }

        private void RefreshGetLevelModelCaptionAndWarning()
        {
            // Uses the same level check as DefaultBoxSizeField.GetLevelsWarning, and here it also
            // chooses the caption.
            var clashTestModelsId = clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed;
            var mainPaneModelId = VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            var (hasProblems, problemCaption, _) = ModelStateHelper.GetCantUseLevelsWarning(clashTestModelsId, mainPaneModelId);

            levelModelCaption.gameObject.SetActive(!hasProblems);
            levelModelWarningCaption.gameObject.SetActive(hasProblems);
            levelModelWarningIcon.SetActive(hasProblems);

            if (hasProblems)
            {
                levelModelWarningCaption.text = problemCaption;
                levelModelCaption.text = string.Empty;
            }
            else
            {
                // The clash test's level model takes priority over the main pane's. If neither
                // exists, the caption names None.
                var modelId = clashTestModelsId ?? mainPaneModelId;
                string modelName = modelId.HasValue ? modelId.Value.Name : "None";
                levelModelCaption.text = string.Format(UserText.UsingLevelsFromModel, $"<b>{modelName}</b>");
            }
            // A level model counts as available exactly when the check reports no problem.
            hasLevelModel.Value = !hasProblems;
        }

        private void BuildSelectExtendModelsContextMenu()
        {
            // Rebuilt before each opening from the current models list, whose first entry is All
            // models. Each option captures its own copy of its entry.
            var items = new List<DropdownOptions>(models.Count);
            foreach (var m in models)
            {
                var local = m;
                var name = string.Empty;
                if (m.IsAllModels)
                {
                    name = UserText.GetLocalizedString("All models");
                }
                else
                {
                    name = m.Name;
                }

                items.Add(new DropdownOptions(name, action: () => selectedHorExtendsModel.Value = local));
            }
            horExtendsModelButton.LinkedDropdown.SetOptions(items);
        }

        private void RefreshExtendsModel(ClashesServiceProps.SClashesTestIssueViewSettings viewSettings)
        {
            // If the helper reports hasEmpty, the value becomes Empty. Otherwise the restored id
            // is looked up in models, and an id not among the loaded models also becomes Empty,
            // which RefreshExtendsModelCaption shows with the deleted caption and a warning.
            var model = ClashHelperShared.RestoreHorizontalExtendModel(viewSettings, out var hasEmpty);
            if (hasEmpty)
            {
                selectedHorExtendsModel.Value = EntityIdNamed.Empty;
                return;
            }

            var index = models.FindIndex(m => m.EntityId.Equals(model));
            if (index == -1)
            {
                selectedHorExtendsModel.Value = EntityIdNamed.Empty;
                return;
            }

            selectedHorExtendsModel.Value = models[index];
        }

        private void RefreshWithFeet(InputField field, float feet)
        {
            field.text = ClashDetectionDataHelper.FeetToString(feet);
        }

        private void StartEditLevelModel()
        {
            // Passes the refresh method as a callback, so the level captions and hasLevelModel
            // update after the settings dialog closes. Requires SetClashTest to have set clashTest
            // first.
            ClashHelper.OpenClashTestLevelModelSettings(clashTest.Data, RefreshGetLevelModelCaptionAndWarning);
        }

        private void RefreshExtendsModelCaption()
        {
            var v = selectedHorExtendsModel.Value;
            string caption = null;
            // Empty is checked before AllModels, so an empty value always shows the warning and
            // the deleted caption.
            horExtendsModelWarning.SetActive(v.IsEmpty);
            horExtendsModelWarningCaptionContainer.SetActive(v.IsEmpty);

            if (v.IsEmpty)
            {
                caption = UserText.ClashDetection_ResultPanel_Deleted_Caps;
            }
            else if (v.IsAllModels)
            {
                caption = UserText.GetLocalizedString("All models");
            }
            else
            {
                caption = v.Name;
            }

            horExtendsModelCaption.text = caption;
        }
    }

    /// <summary>
    /// Builds a caption from the localized text, a comma, the units caption and a colon. It reads
    /// the current units each time RefreshCaption runs.
    /// </summary>
    class CaptionWithUnits
    {
        /// <summary>
        /// This is a localization key passed to GetLocalizedString, not display text.
        /// </summary>
        private string captionLocKey;
        private Text textComponent;

        public CaptionWithUnits(Text text, string captionLocKey)
        {
            textComponent = text;
            this.captionLocKey = captionLocKey;
        }

        public void RefreshCaption()
        {
            string unitsCaption = null;

            if (UnitsConverter.IsCurrentUnitsFeets())
            {
                unitsCaption = UnitsConverter.FeetCaption;
            }
            else
            {
                unitsCaption = UnitsConverter.MetersCaption;
            }
            textComponent.text = UserText.GetLocalizedString(captionLocKey) + ", " + unitsCaption + ":";
        }
    }

    /// <summary>
    /// A boolean property equal to the predicate applied to the source value. It is evaluated when
    /// constructed and again on each change of the source.
    /// </summary>
    class PropertyPassCondition<T> : EventedProperty<bool>
    {
        public PropertyPassCondition(EventedProperty<T> prop, Predicate<T> condition)
        {
            prop.SetHandlerAndCall(value =>
            {
                Value = condition(value);
            });
        }
    }
}
