/*
 * Hosts the popup where a user builds an ordered list of clash grouping rules and edits the
 * group-name and clash-name formats, then hands the result back through a single callback. Open
 * stores the clash test and callback, spawns one presenter per existing grouping item, renders
 * both name formats as captions and activates the view. New rules come from the add dropdown;
 * several handlers first open a secondary popup, and level, grid and zone rules also get a warning
 * state. Every close path takes and clears the stored callback before invoking it, and GetResult
 * turns presenters back into API grouping items and rebuilds the name formats by splitting caption
 * text at "{brick}" placeholders. Gesture methods pass hover and drag to the groups component, and
 * a flag records whether that component accepted the drag start.
 */
using UnityEngine;
using static vim.Marker;
using System.Collections.Generic;
using aux;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System.Text;
using AppProfiler;
using Object = UnityEngine.Object;
using System;
using ClashDetection.GroupingPopupComponents;
using clashes;
using ralveto;
using static ralveto.Project.Props5;
using project.settings;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection
{
    /// <summary> Represents a GroupingPopup class. Inherits from  <see cref="WizardWindow"/>. </summary>
    /// <seealso cref="WizardWindow"/>
    public class GroupingPopup : WizardWindow, IGestureHandler, IGestureHandlerBase
    {
        /// <summary>
        /// Serialized view that holds the groups list, both name components, the buttons and the
        /// add dropdown; baseView exposes it to the base window.
        /// </summary>
        [SerializeField] private GroupingPopupView view;
        
        // The singleton.
        public static GroupingPopup Instance => Singleton<GroupingPopup>.Instance;
        /// <summary>
        /// Three-item clash name format, in order: an ElementA key, a Text key holding the literal
        /// " vs ", and an ElementB key.
        /// </summary>
        public static Evvirel.Clashes.SClashesNameFormatItem[] DefaultClashNamingOldClashType = { new Evvirel.Clashes.SClashesNameFormatItem(){Key = (int)SClashesTestClashNaming.NameFormatKeys.ElementA, Text = "Element A"}, new Evvirel.Clashes.SClashesNameFormatItem(){Key = (int)SClashesTestClashNaming.NameFormatKeys.Text, Text = " vs "}, new Evvirel.Clashes.SClashesNameFormatItem(){Key = (int)SClashesTestClashNaming.NameFormatKeys.ElementB, Text = "Element B"}};
        /// <summary>
        /// One-item clash name format made only of an ElementA key.
        /// </summary>
        public static Evvirel.Clashes.SClashesNameFormatItem[] DefaultClashNamingRequireObject = { new Evvirel.Clashes.SClashesNameFormatItem(){Key = (int)SClashesTestClashNaming.NameFormatKeys.ElementA, Text = "Element A"}};


        /// <summary>
        /// Read through the SettingsService singleton on every access, so each use sees the
        /// settings that are current at that moment.
        /// </summary>
        private settings.ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;
        
        /// <summary>
        /// Set by DragStart from the groups component's answer. Drag and FinishDrag forward only
        /// while it is true, and FinishDrag resets it.
        /// </summary>
        private bool dragStartHandled;
        
        /// <summary>
        /// Stored by Open. Each close path copies it to a local and nulls the field before invoking
        /// it, so one Open produces at most one callback call.
        /// </summary>
        private Action<GroupingResult> callback;
        /// <summary>
        /// Chooses what OK returns: in edit mode a built result with SuccessResult true, otherwise
        /// a bare failure result. It also decides whether Cancel is shown outside wizard mode.
        /// </summary>
        private bool isEditMode;
        /// <summary>
        /// Source of the test name and of the level and grid customization that the warning checks
        /// and edit popups read; null until the first Open.
        /// </summary>
        private IClashesTest clashTest = null;
        
        /// <summary>
        /// Gives the base window the serialized view to manage.
        /// </summary>
        protected override PopupBaseView baseView => view;

        /// <summary>
        /// Runs once per component lifetime, so the group, dropdown and units subscriptions are
        /// made only once and are not repeated on each Open.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            // Subscribe to events
            this.view.GroupsComponent.OnGroupRemoved += GroupComponent_OnRemoveGroupRequestHandler;
            // Any change to the rule list rebuilds the bricks offered by the group name component.
            this.view.GroupsComponent.OnGroupsChanged += GroupComponent_GroupsChangedHandler;

            this.InitAddGroupDropdown();

            // The new units value is ignored; the handler recomputes every presenter's name from
            // its rule.
            this.settings.LinearUnits.OnChanged += units =>
            {
                this.Settings_CurrentLinesUnitsChangedHandler();
            };
            
            // Fixed title text; Open later refreshes the title with the wizard flag and the test
            // name.
            this.TitleComponent.Init("Grouping");
        }


        /// <summary> A GroupingResult. </summary>
        public struct GroupingResult
        {
            /// <summary> True to success result. </summary>
            public bool SuccessResult;
            /// <summary>
            /// Set only by CloseWithWizardResult; stays default on the OK and Cancel paths.
            /// </summary>
            public ClashTestCreationWizard.WizardResult WizardResult;
            /// <summary>
            /// Filled by GetResult; left default when the popup closes without building a result.
            /// </summary>
            public ClashesGrouping Grouping;
            /// <summary>
            /// Filled by GetResult together with Grouping, from the clash name component's caption
            /// and bricks.
            /// </summary>
            public SClashesTestClashNaming ClashNaming;
        }


        /// <summary> Opens as a wizard step. </summary>
        /// <param name="clashTest">The clash test.</param>
        /// <param name="grouping">The grouping.</param>
        /// <param name="clashNaming">The clash naming.</param>
        /// <param name="isEditMode">True to is edit mode.</param>
        /// <param name="callback">The callback.</param>
        public void OpenByWizard(IClashesTest clashTest, ClashesGrouping grouping, SClashesTestClashNaming clashNaming, bool isEditMode, Action<GroupingResult> callback) => this.Open(clashTest, grouping, clashNaming, isEditMode, callback, true);
        
        /// <summary>
        /// Requires a non-null clashTest, since its Name is read directly for the title. Edit mode
        /// is applied before RefreshWizardState, so the wizard state makes the final call on Cancel
        /// visibility.
        /// </summary>
        public void Open(IClashesTest clashTest, ClashesGrouping grouping, SClashesTestClashNaming clashNaming, bool isEditMode, Action<GroupingResult> callback, bool isWizardMode = false)
        {
            this.clashTest = clashTest;
            this.callback = callback;
            this.SetIsEditMode(isEditMode);

            // Null Items spawns nothing. Each item becomes a presenter through the type switch
            // below.
            this.FillWithGroupingData(grouping.Items);
            // Group formats use the group name component's caption converter, while the clash
            // format below uses the clash name component's converter.
            this.view.GroupNameComponent.Refresh(this.ConvertNameFormatItemsToString(grouping.NameFormat, false));
            this.view.ClashNameComponent.Refresh(this.ConvertNameFormatItemsToString(clashNaming.NameFormat, true));
            // Runs after SetIsEditMode and overrides the Cancel visibility it set, so the final
            // state is "shown only outside wizard mode and in edit mode".
            this.RefreshWizardState(isWizardMode);
            this.TitleComponent.Refresh(isWizardMode, clashTest.Name);

            this.SetIsActive(true);
            // When the revision or customization is missing, -1 is cast to TestTypeEnum and passed
            // to GetCategory to pick the clash name category.
            this.view.ClashNameComponent.SetTypeCategory(ClashTestHelperShared.GetCategory((TestTypeEnum)(clashTest.Revision?.Customization?.Rule.TestType ?? -1)));
        }

        /// <summary>
        /// In wizard mode both OK and Cancel are hidden. Outside it OK is shown, and Cancel only in
        /// edit mode; for example, non-wizard with isEditMode false shows OK alone.
        /// </summary>
        protected override void RefreshWizardState(bool isWizard)
        {
            base.RefreshWizardState(isWizard);
            this.view.ButtonCancel.gameObject.SetActive(!isWizard && this.isEditMode);
            this.view.ButtonOk.gameObject.SetActive(!isWizard);
        }

        /// <summary>
        /// Joins one caption per item, in list order, with no separator. A null list gives an empty
        /// string, and forClashName picks which component converts the items.
        /// </summary>
        private string ConvertNameFormatItemsToString(List<SClashesNameFormatItem> items, bool forClashName)
        {
            if (items == null)
                return string.Empty;

            var sb = new StringBuilder();
            items.ForEach(item =>
            {
                if (forClashName)
                    sb.Append(this.view.ClashNameComponent.ConvertNameFormatItemToCaption(item));
                else
                    sb.Append(this.view.GroupNameComponent.ConvertNameFormatItemToCaption(item));
            });

            return sb.ToString();
        }


        /// <summary>
        /// A null list is accepted and spawns no presenters.
        /// </summary>
        private void FillWithGroupingData(List<GroupingItem> items)
        {
            if (items != null)
            {
                foreach (var groupItem in items)
                    this.SpawnGroupItemAsGroupingRule(groupItem);
            }
        }


        /// <summary>
        /// Maps each API grouping type to its UI rule and spawns a presenter for it. Only the
        /// proximity, property and selection rules take data from the item; the rest are built
        /// fresh. A type not listed here spawns nothing.
        /// </summary>
        private void SpawnGroupItemAsGroupingRule(GroupingItem item)
        {
            switch (item.type)
            {
                case SClashesTestGrouping.TypeEnum.Area:
                    this.AddAreaGroupingRule(new AreaGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.ChainedProximity:
                    // Chained and regular proximity both become ProximityGroupingRule, built from
                    // the item cast to its own subtype; `as` yields null if the runtime type
                    // differs.
                    this.AddProximityGroupingRule(new ProximityGroupingRule(item as GroupingByChainedProximity));
                    break;
                case SClashesTestGrouping.TypeEnum.Grid:
                    this.AddGridIntersectionGroupingRule(new GridIntersectionGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.GroupAllTogether:
                    this.AddAllClashInOneGroupGroupingRule(new AllClashInOneGroupGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Level:
                    this.AddLevelGroupingRule(new LevelsGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Property:
                    this.AddPropertyConditionGroup(new PropertyGroupingRule(item as GroupingByProperty));
                    break;
                case SClashesTestGrouping.TypeEnum.Proximity:
                    this.AddProximityGroupingRule(new ProximityGroupingRule(item as GroupingByProximity));
                    break;
                case SClashesTestGrouping.TypeEnum.Room:
                    this.AddRoomGroupingRule(new RoomsGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Selection:
                    this.AddSelectionABGroup(new SelectionABGroupingRule(item as GroupingBySelection));
                    break;
                case SClashesTestGrouping.TypeEnum.Zone:
                    this.AddZoneGroupingRule(new ZonesGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Space:
                    this.AddSpaceGroupingRule(new SpaceGroupingRule());
                    break;
            }
        }


        /// <summary>
        /// The clash name component is set active with true whatever the value, while groups and
        /// group name follow the value. Deactivating also clears the group name component.
        /// </summary>
        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);
            this.view.GroupsComponent.SetIsActive(value);
            this.view.GroupNameComponent.SetIsActive(value);
            this.view.ClashNameComponent.SetIsActive(true);

            if (!value)
                this.view.GroupNameComponent.Clear();
        }


        /// <summary>
        /// In edit mode the built result goes back with SuccessResult true. Otherwise OK reports
        /// the same bare failure as Cancel. The field is nulled before invoking, so a callback that
        /// calls Open again keeps its new callback.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            if (this.isEditMode)
            {
                Action<GroupingResult> callback = this.callback;
                this.callback = null;
                GroupingResult result = this.GetResult();
                result.SuccessResult = true;
                callback?.Invoke(result);
            }
            else
            {
                // create+close handler
                Action<GroupingResult> callback = this.callback;
                this.callback = null;
                callback?.Invoke(new GroupingResult() {SuccessResult = false});
            }

            this.SetIsActive(false);
        }


        /// <summary>
        /// The result is built only when IsSuccess accepts wizResult and is default otherwise;
        /// WizardResult is set either way. GetResult leaves SuccessResult false, so wizard callers
        /// must go by WizardResult.
        /// </summary>
        protected override void CloseWithWizardResult(ClashTestCreationWizard.WizardResult wizResult)
        {
            Action<GroupingResult> callback = this.callback;
            this.callback = null;
            GroupingResult result = ClashTestCreationWizard.IsSuccess(wizResult) ? this.GetResult() : default;
            result.WizardResult = wizResult;
            callback?.Invoke(result);

            this.SetIsActive(false);
        }


        /// <summary>
        /// Starts from the whole caption as one Text item, then replaces each "{name}" placeholder
        /// with the matching brick, using the brick's own Text as the placeholder name.
        /// </summary>
        private List<SClashesNameFormatItem> GetClashNameFormat()
        {
            var result = new List<SClashesNameFormatItem>
            {
                new SClashesNameFormatItem {Key = (int)SClashesTestClashNaming.NameFormatKeys.Text, Text = this.view.ClashNameComponent.GetCaption()}
            };

            foreach (var nameFormatItem in this.view.ClashNameComponent.GetBricksNameFormat())
                SplitWithBrick(result, nameFormatItem.Text, nameFormatItem);

            return result;
        }


        /// <summary>
        /// Same splitting as the clash format, but only presenters whose rule HasBrick take part,
        /// using GetBrickName as the placeholder and GetAsNameFormat as the inserted item.
        /// </summary>
        private List<SClashesNameFormatItem> GetGroupNameFormat()
        {
            var result = new List<SClashesNameFormatItem>
            {
                new SClashesNameFormatItem {Key = (int)SClashesTestClashNaming.NameFormatKeys.Text, Text = this.view.GroupNameComponent.GetCaption()}
            };

            foreach (var presenter in this.view.GroupsComponent.Presenters)
            {
                if (presenter.Rule.HasBrick)
                    SplitWithBrick(result, presenter.Rule.GetBrickName(), presenter.Rule.GetAsNameFormat());
            }
            return result;
        }


        /// <summary>
        /// Replaces each "{brickName}" inside Text items with nameFormatItem. Example: items [Text
        /// "{Level} - {Zone}"] with brick "Level" split into ["", " - {Zone}"], which gives [Level
        /// brick, Text " - {Zone}"]. Text without the placeholder stays as it is, and non-Text
        /// items are skipped.
        /// </summary>
        private void SplitWithBrick(List<SClashesNameFormatItem> items, string brickName, SClashesNameFormatItem nameFormatItem)
        {
            var replacementName = "{" + brickName + "}";
            for (var i = 0; i < items.Count; i++)
            {
                var nameFormatItem_ = items[i];

                if (nameFormatItem_.Key == (int)SClashesTestClashNaming.NameFormatKeys.Text)
                {
                    // StringSplitOptions.None keeps empty pieces, so there is still one gap
                    // between pieces for each placeholder, including one at the start or end.
                    // Empty pieces are dropped later, when inserting.
                    var split = nameFormatItem_.Text.Split(new[] {replacementName}, StringSplitOptions.None);
                    if (split.Length > 1)
                    {
                        items.RemoveAt(i);
                        // Inserting at i in reverse order leaves the pieces and bricks in their
                        // original left-to-right order. After that the loop goes on past them, and
                        // those Text pieces no longer hold this placeholder.
                        for (var j = split.Length - 1; j >= 0; j--)
                        {
                            // Empty pieces are not added, so adjacent placeholders such as
                            // "{A}{A}" give two bricks in a row with no empty Text between them.
                            if (!string.IsNullOrEmpty(split[j]))
                                items.Insert(i, new SClashesNameFormatItem {Key = (int)SClashesTestClashNaming.NameFormatKeys.Text, Text = split[j]});

                            // A brick goes before every piece but the first, which is one brick
                            // per placeholder found.
                            if (j > 0)
                                items.Insert(i, nameFormatItem);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The popup handles its own gestures through the IGestureHandler members below.
        /// </summary>
        protected override IGestureHandler GetGestureHandler() => this;


        /// <summary>
        /// Reports SuccessResult false with no grouping data, after clearing the stored callback.
        /// </summary>
        protected override void OnCloseWithCancelHandler()
        {
            Action<GroupingResult> callback = this.callback;
            this.callback = null;
            callback?.Invoke(new GroupingResult() {SuccessResult = false});

            this.SetIsActive(false);
        }

        
        /// <summary>
        /// Item order follows presenter order in the groups component. SuccessResult and
        /// WizardResult stay default for the caller to set.
        /// </summary>
        private GroupingResult GetResult()
        {
            var result = new GroupingResult();
            
            var items = new List<GroupingItem>();
            for (var i = 0; i < this.view.GroupsComponent.Presenters.Count; i++)
            {
                var rule = this.view.GroupsComponent.Presenters[i].Rule;
                var item = rule.ConvertToAPIGroupingItem();
                items.Add(item);
            }

            result.Grouping = new ClashesGrouping
            {
                Items = items,
                NameFormat = this.GetGroupNameFormat()
            };
            result.ClashNaming = new SClashesTestClashNaming { NameFormat = this.GetClashNameFormat() };
            
            return result;
        }

        #region AddGroup

        /// <summary>
        /// The option order here is the menu order. Proximity and chained proximity share one
        /// handler and differ only in the isRegular flag passed.
        /// </summary>
        private void InitAddGroupDropdown()
        {
            var addOptions = new List<DropdownOptions>
            {
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_SelectionAB,                  null, null, this.AddSelectionABGroupHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Level,                        null, null, this.AddLevelGroupingRuleHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_GridIntersection,             null, null, this.AddGridIntersectionLevelGroupingRuleHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Room,                         null, null, this.AddRoomGroupingRuleHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Area,                         null, null, this.AddAreaLevelGroupingRuleHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Zone,                         null, null, this.AddZoneLevelGroupingRuleHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Space,                        null, null, this.AddSpaceGroupingRuleHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Proximity,                    null, null, ()=> this.AddProximityGroupingRuleHandler(true)),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_ChainedProximity,             null, null, ()=> this.AddProximityGroupingRuleHandler(false)),
                new DropdownOptions(UserText.AP_PropertyCondition,                                       null, null, this.AddPropertyConditionGroupHandler),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_AllClashInOneGroup,           null, null, this.AddAllClashInOneGroupLevelGroupingRuleHandler, 1),
            };

            // Replaces the dropdown's options with this list.
            this.view.AddNewGroupDropdown.SetOptions(addOptions);
        }


        /// <summary>
        /// Opens the selection popup starting at ElementA and adds a rule only if the popup was not
        /// canceled.
        /// </summary>
        private void AddSelectionABGroupHandler() {
            PopupSelectionAB.Instance.Open( eSelectionABValue.ElementA, result => {
                if (!result.IsCanceled) {
                    var group = new SelectionABGroupingRule(result.Value);
                    this.AddSelectionABGroup(group);
                }
            } );
        }

        /// <summary>
        /// The edit action reopens the popup with the rule's current value. Presenter name and
        /// bricks are refreshed only when GetGroupingName differs from the brick name read before
        /// the edit.
        /// </summary>
        public void AddSelectionABGroup(SelectionABGroupingRule group) {
            GroupsGroupingRulePresenter presenter = null;
            // The presenter is declared first so the edit lambda can capture it; that lambda runs
            // only later, after the assignment.
            presenter = this.view.GroupsComponent.SpawnGroupPresenter(group, () => {
                var oldName = group.GetBrickName();
                PopupSelectionAB.Instance.Open(group.Value, (result) => {
                    if (!result.IsCanceled) {
                        group.SetValue(result.Value);
                        var newName = group.GetGroupingName();
                        if (newName!=oldName)  {
                            presenter.SetName(newName);
                            this.RefreshGroupNameComponentBricks();
                        }
                    }
                });
            });
        }

        /// <summary>
        /// When the level warning is showing, the rule is still added, and its level popup opens
        /// right away so the user can fix the setup.
        /// </summary>
        private void AddLevelGroupingRuleHandler()
        {
            var warnings = this.GetLevelWarning();
            var isBroken = warnings.isShow;
            
            var group = new LevelsGroupingRule();
            this.AddLevelGroupingRule(group, isBroken);
        }


        /// <summary>
        /// The presenter's edit action opens the level popup, and applying it refreshes this
        /// presenter's warning. The warning is checked once right after spawning.
        /// </summary>
        private void AddLevelGroupingRule(LevelsGroupingRule rule, bool openEditPopup = false)
        {
            GroupsGroupingRulePresenter presenter = null;
            Action openLevelPopup = () =>
            {
                this.OpenLevelPopup((isCustom, tagging, descriptor) => this.RefreshLevelWarning(presenter));
            };
            presenter = this.view.GroupsComponent.SpawnGroupPresenter(rule, openLevelPopup);

            this.RefreshLevelWarning(presenter);
            
            if (openEditPopup)
                openLevelPopup();
        }


        /// <summary>
        /// Marks the presenter broken, with the short warning text, whenever GetLevelWarning says
        /// to show it.
        /// </summary>
        private void RefreshLevelWarning(GroupsGroupingRulePresenter presenter)
        {
            var warnings = this.GetLevelWarning();
            presenter.SetIsBroken(warnings.isShow, warnings.shortText);
        }
        
        /// <summary>
        /// Compares the test's customized level link with the visual tab model's level link. Either
        /// can be null through the null-conditional chain, and ModelStateHelper decides what that
        /// means.
        /// </summary>
        private (bool isShow, string shortText, bool isMandatory) GetLevelWarning()
        {
            var testLevelModel = this.clashTest?.Revision?.Customization?.LevelModel.LinkIdNamed;
            var modelLevelModel = VisualTabModelImpl.Instance?.Level.LinkIdNamed;

            var result = ModelStateHelper.GetCantUseLevelsWarning(testLevelModel, modelLevelModel);
            
            return result;
        }

        /// <summary>
        /// Builds the popup's starting state from the test: custom only when a level model with a
        /// link exists, tagging from IsUseLevelAboveClash, else Default with an empty descriptor.
        /// Example: custom with IsUseLevelAboveClash true starts at UseTheLevelAboveTheArtifact.
        /// </summary>
        private void OpenLevelPopup(Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyHandler)
        {
            var name = this.clashTest?.Name ?? string.Empty;
            var levelModel = this.clashTest?.Revision?.Customization?.LevelModel;
            var isCustom = levelModel != null && levelModel.Value.LinkIdNamed != null;
            var tagging = isCustom ? levelModel.Value.IsUseLevelAboveClash ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact : WayOfLevelTaggingEnum.UseTheLevelOfTheArtifact : WayOfLevelTaggingEnum.Default;
            var descriptor = isCustom ? levelModel.Value.LinkIdNamed.Value : EntityIdNamed.Empty;

            Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> innerCallback = (_custom, _tagging, _descriptor) =>
            {
                // Saves the choice through the manager before the caller's handler runs, turning
                // the tagging back into the "level above" boolean.
                ClashTestsManager.Instance.SetClashTestLevels(this.clashTest, _custom, _tagging == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact, _descriptor);
                applyHandler?.Invoke(_custom, _tagging, _descriptor);
            };
            
            LevelsForClashPopup.Instance.Show(name, isCustom, tagging, descriptor, innerCallback);
        }


        /// <summary>
        /// Room rules need no setup popup and carry no warning.
        /// </summary>
        private void AddRoomGroupingRuleHandler()
        {
            var group = new RoomsGroupingRule();
            this.AddRoomGroupingRule(group);
        }


        /// <summary>
        /// Spawned without an edit action, so room presenters offer no edit popup.
        /// </summary>
        private void AddRoomGroupingRule(RoomsGroupingRule rule) => this.view.GroupsComponent.SpawnGroupPresenter(rule);


        /// <summary>
        /// Broken only when a zone warning message exists and the Zones project option is enabled,
        /// so the zone popup opens on add only in that case.
        /// </summary>
        private void AddZoneLevelGroupingRuleHandler()
        {
            var isBroken = !string.IsNullOrEmpty(this.GetEvvirelZoneWarningMessage())            && LoadedProject.Instance.IsEnable(OP.Zones);
            
            var group = new ZonesGroupingRule();
            this.AddZoneGroupingRule(group, isBroken);
        }


        /// <summary>
        /// An edit action is attached only while Zones are enabled. The warning is refreshed after
        /// spawning and again after any zone popup that is not canceled.
        /// </summary>
        private void AddZoneGroupingRule(ZonesGroupingRule rule, bool openEditPopup = false)
        {
            GroupsGroupingRulePresenter presenter = null;
            var isZonesEnabled = LoadedProject.Instance.IsEnable(OP.Zones);
            Action openZonePopup = () => ProjectHelper.ShowProjectEvvirelZonePopup(result => {if(!result.IsCanceled) this.RefreshEvvirelZoneIsWarning(presenter);});
            
            presenter = isZonesEnabled
                ? this.view.GroupsComponent.SpawnGroupPresenter(rule, openZonePopup)
                : this.view.GroupsComponent.SpawnGroupPresenter(rule);

            this.RefreshEvvirelZoneIsWarning(presenter);
            
            if (openEditPopup)
                openZonePopup();
        }


        /// <summary>
        /// The returned value is the warning message itself; a non-empty message marks the
        /// presenter broken and is shown as its text.
        /// </summary>
        private void RefreshEvvirelZoneIsWarning(GroupsGroupingRulePresenter presenter)
        {
            var isShow = this.GetEvvirelZoneWarningMessage();
            presenter.SetIsBroken(!string.IsNullOrEmpty(isShow),isShow);
        }


        /// <summary>
        /// Returns only the message part of the zone warning computed from the visual tab model's
        /// zone search set.
        /// </summary>
        private string GetEvvirelZoneWarningMessage()
        {
            var warning = ModelStateHelper.GetCantUseZonesWarning(VisualTabModelImpl.Instance.Zones.SearchSetRef, true);
            return warning.warningMsg;
        }


        /// <summary>
        /// Area rules need no setup popup and carry no warning.
        /// </summary>
        private void AddAreaLevelGroupingRuleHandler()
        {
            var group = new AreaGroupingRule();
            this.AddAreaGroupingRule(group);
        }


        /// <summary>
        /// Spawned without an edit action.
        /// </summary>
        private void AddAreaGroupingRule(AreaGroupingRule rule) => this.view.GroupsComponent.SpawnGroupPresenter(rule);


        /// <summary>
        /// Same pattern as levels: a showing grid warning opens the grid popup as soon as the rule
        /// is added.
        /// </summary>
        private void AddGridIntersectionLevelGroupingRuleHandler()
        {
            var warnings = this.GetGridsWarning();
            var isBroken = warnings.isShow;
            
            var group = new GridIntersectionGroupingRule();
            this.AddGridIntersectionGroupingRule(group, isBroken);
        }


        /// <summary>
        /// The edit action opens the grid popup, and applying it refreshes this presenter's
        /// warning; the warning is also checked once after spawning.
        /// </summary>
        private void AddGridIntersectionGroupingRule(GridIntersectionGroupingRule rule, bool openEditPopup = false)
        {
            GroupsGroupingRulePresenter presenter = null;
            Action openGridPopup = () =>
            {
                this.OpenGridPopup((isCustom, tagging, gap, grids) => this.RefreshGridIsWarning(presenter));
            };
            presenter = this.view.GroupsComponent.SpawnGroupPresenter(rule, openGridPopup);

            this.RefreshGridIsWarning(presenter);
            
            if (openEditPopup)
                openGridPopup();
        }


        private void RefreshGridIsWarning(GroupsGroupingRulePresenter presenter)
        {
            var warnings = this.GetGridsWarning();
            presenter.SetIsBroken(warnings.isShow, warnings.shortText);
        }
        
        /// <summary>
        /// Compares the test's customized grid links with the visual tab model's grid links, both
        /// possibly null through the null-conditional chain.
        /// </summary>
        private (bool isShow, string shortText, bool isMandatory) GetGridsWarning()
        {
            var testLevelModel = this.clashTest?.Revision?.Customization?.GridModels.LinkIdNameds;
            var modelLevelModel = VisualTabModelImpl.Instance?.Grids.LinkIdNameds;

            var result = ModelStateHelper.GetCantUseGridsWarning(testLevelModel, modelLevelModel);
            
            return result;
        }

        /// <summary>
        /// Custom only when grid models exist with at least one link. Otherwise tagging is Default,
        /// the gap is 0 and descriptors are null.
        /// </summary>
        private void OpenGridPopup(Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyHandler)
        {
            var gridModels = this.clashTest?.Revision?.Customization?.GridModels;
            var isCustom = gridModels != null && gridModels.Value.LinkIdNameds != null && gridModels.Value.LinkIdNameds.Count > 0;
            var tagging = isCustom ? gridModels.Value.IsStoreGridIntersectionsInProximity ? WayOfGridTaggingEnum.StoreGridIntersectionsInProximity : WayOfGridTaggingEnum.StoreTheClosestGridIntersection : WayOfGridTaggingEnum.Default;
            var descriptors = isCustom ? gridModels.Value.LinkIdNameds : null;
            var gap = isCustom ? gridModels.Value.ProximityOfGridIntersections : 0f;

            Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> innerCallback = (_isCustom, _tagging, _gap, _descriptors) =>
            {
                // Saves the grid choice through the manager first, then runs the caller's handler,
                // which refreshes the warning.
                ClashTestsManager.Instance.SetClashTestGrids(
                    this.clashTest,
                    _isCustom,
                    _tagging == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity,
                    _gap,
                    _descriptors
                );
                applyHandler?.Invoke(_isCustom, _tagging, _gap, _descriptors);
            };
            
            GridsForClashPopup.Instance.Show( this.clashTest.Name, isCustom, tagging, gap, descriptors, innerCallback );
        }

        /// <summary>
        /// Space rules need no setup popup and carry no warning.
        /// </summary>
        private void AddSpaceGroupingRuleHandler()
        {
            var group = new SpaceGroupingRule();
            this.AddSpaceGroupingRule(group);
        }


        private void AddSpaceGroupingRule(SpaceGroupingRule rule) => this.view.GroupsComponent.SpawnGroupPresenter(rule);


        /// <summary>
        /// Adds a property rule from the popup's attribute and selection value; nothing is added on
        /// cancel.
        /// </summary>
        private void AddPropertyConditionGroupHandler()
        {
            PopupProperty.Instance.Open( result => {
                if (!result.IsCanceled) {
                    var group = new PropertyGroupingRule(result.Attrib, result.SelectionValue);
                    this.AddPropertyConditionGroup(group);
                }
            } );
        }

        /// <summary>
        /// Unlike the selection rule, the edit action always resets the presenter name and
        /// refreshes the bricks after a confirmed edit, whether or not the name changed.
        /// </summary>
        private void AddPropertyConditionGroup(PropertyGroupingRule rule) {
            GroupsGroupingRulePresenter presenter = null;
            presenter = this.view.GroupsComponent.SpawnGroupPresenter(rule, 
                () => {
                    var oldName = rule.GetBrickName();
                    PopupProperty.Instance.Open(rule, (result) => {
                        if (!result.IsCanceled) {
                            rule.SetAttrib(result.Attrib);
                            rule.SetSelectionABValue(result.SelectionValue);
                            presenter.SetName(rule.GetGroupingName());
                            this.RefreshGroupNameComponentBricks();
                        }
                    });
                });
        }


        /// <summary>
        /// isRegular only picks the popup mode; the new rule takes IsRegular, distance and max
        /// length from the popup result.
        /// </summary>
        private void AddProximityGroupingRuleHandler(bool isRegular)
        {
            ProximityPopup.Instance.Open(isRegular, result =>
            {
                if (result.IsCanceled == false)
                {
                    var group = new ProximityGroupingRule();
                    group.SetIsRegular(result.IsRegular);
                    group.SetDistance(result.Distance);
                    group.SetMaxLength(result.MaxLength);
                    this.AddProximityGroupingRule(group);
                }
            });
        }


        /// <summary>
        /// The edit action picks the popup by the rule's IsRegular: the regular popup gets only the
        /// distance, the chaining popup gets distance and max length. A confirmed edit copies all
        /// three back and renames the presenter.
        /// </summary>
        private void AddProximityGroupingRule(ProximityGroupingRule rule)
        {
            GroupsGroupingRulePresenter presenter = null;
            presenter = this.view.GroupsComponent.SpawnGroupPresenter(rule, () =>
            {
                if (rule.IsRegular)
                    ProximityPopup.Instance.OpenAsRegular(rule.Distance, result =>
                    {
                        if (result.IsCanceled == false)
                        {
                            rule.SetIsRegular(result.IsRegular);
                            rule.SetDistance(result.Distance);
                            rule.SetMaxLength(result.MaxLength);
                            presenter.SetName(rule.GetGroupingName());
                        }
                    });
                else
                    ProximityPopup.Instance.OpenAsChaining(rule.Distance, rule.MaxLength, result =>
                    {
                        if (result.IsCanceled == false)
                        {
                            rule.SetIsRegular(result.IsRegular);
                            rule.SetDistance(result.Distance);
                            rule.SetMaxLength(result.MaxLength);
                            presenter.SetName(rule.GetGroupingName());
                        }
                    });

                // Runs right after the popup is opened, before any result arrives; the confirm
                // callbacks above set the name again.
                presenter.SetName(rule.GetGroupingName());
            });
        }
        
        /// <summary>
        /// This rule needs no setup popup and carries no warning.
        /// </summary>
        private void AddAllClashInOneGroupLevelGroupingRuleHandler()
        {
            var group = new AllClashInOneGroupGroupingRule();
            this.AddAllClashInOneGroupGroupingRule(group);
        }

        /// <summary>
        /// Spawned without an edit action.
        /// </summary>
        private void AddAllClashInOneGroupGroupingRule(AllClashInOneGroupGroupingRule rule) => this.view.GroupsComponent.SpawnGroupPresenter(rule);
        #endregion


        /// <summary>
        /// Refreshes the names of the grouping rules after the linear units changed.
        /// </summary>
        private void Settings_CurrentLinesUnitsChangedHandler()
        {
            // Each presenter's name is recomputed from its rule, so any unit-dependent text
            // follows the new setting.
            foreach (GroupsGroupingRulePresenter presenter in this.view.GroupsComponent.Presenters)
                presenter.SetName(presenter.Rule.GetGroupingName());
        }


        #region Nested event handlers


        /// <summary>
        /// Passes the removed presenter's rule to the group name component.
        /// </summary>
        private void GroupComponent_OnRemoveGroupRequestHandler(GroupsGroupingRulePresenter rule) => this.view.GroupNameComponent.OnRuleRemovedHandler(rule.Rule);


        /// <summary>
        /// Any add, remove or reorder in the list rebuilds the group name bricks.
        /// </summary>
        private void GroupComponent_GroupsChangedHandler() => this.RefreshGroupNameComponentBricks();
        
        
        /// <summary>
        /// Hands the group name component the full current rule list, not just what changed.
        /// </summary>
        private void RefreshGroupNameComponentBricks() => this.view.GroupNameComponent.RefreshRules(this.view.GroupsComponent.GetAllRules());

        #endregion


        /// <summary>
        /// Pushes the flag to all three components. The Cancel visibility set here is overridden by
        /// RefreshWizardState when Open calls it next.
        /// </summary>
        private void SetIsEditMode(bool value)
        {
            this.isEditMode = value;
            this.view.ClashNameComponent.SetIsEditMode(this.isEditMode);
            this.view.GroupNameComponent.SetIsEditMode(this.isEditMode);
            this.view.GroupsComponent.SetIsEditMode(this.isEditMode);
            this.view.ButtonCancel.gameObject.SetActive(value);
        }


        #region IGestureHandler

        /// <summary> Gets a value indicating whether the gesture handler is active. </summary>
        /// <param name="mouse">The mouse.</param>
        public bool BlockMouseDown(Vector2 mouse) => false;


        /// <summary> Determines whether the specified mouse is a click. </summary>
        /// <param name="mouse">The mouse.</param>
        /// <returns> <c>true</c>if specified mouse is a click; otherwise, <c>false</c>. </returns>
        public bool Click(Vector2 mouse) => this.IsActive;


        /// <summary> Determines whether the specified mouse is a double click. </summary>
        /// <param name="mouse">The mouse.</param>
        /// <returns> <c>true</c>if specified mouse is a double click; otherwise, <c>false</c>. </returns>
        public bool DoubleClick(Vector2 mouse) => this.IsActive;


        /// <summary> Presses the specified mouse. </summary>
        /// <param name="mouse">The mouse.</param>
        public bool Press(Vector2 mouse) => this.IsActive;


        /// <summary> Hovers the specified mouse. </summary>
        /// <param name="mouse">The mouse.</param>
        public bool Hover(Vector2 mouse)
        {
            // The cursor is changed only while active; when inactive it is left as it is.
            if (this.IsActive)
            {
                // The grab cursor shows when the groups component reports the pointer over
                // something it handles, and the normal cursor otherwise.
                if (this.view.GroupsComponent.HoverHandler(mouse))
                    CursorManager.SetCursor(CursorManager.CURSOR.Grabbe);
                else
                    CursorManager.SetCursor(CursorManager.CURSOR.Normal);
            }

            return this.IsActive;
        }


        /// <summary> Drags the start described by mouseFrom. </summary>
        /// <param name="mouseFrom">The mouse from.</param>
        /// <param name="delta">The delta.</param>
        /// <returns>
        ///  <c>true</c> if the popup is active; otherwise, <c>false</c>.
        /// </returns>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // The groups component's answer is stored so later Drag and FinishDrag calls go to it
            // only if it accepted the start.
            if (this.IsActive)
                this.dragStartHandled = this.view.GroupsComponent.DragStartHandler(mouseFrom);

            // Returns IsActive whether or not the groups component accepted the drag.
            return this.IsActive;
        }


        /// <summary> Drags the specified mouse from. </summary>
        /// <param name="mouseFrom">The mouse from.</param>
        /// <param name="delta">The delta.</param>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // Drags that began outside a handled element are ignored.
            if (this.dragStartHandled)
                this.view.GroupsComponent.DragHandler(mouseFrom, delta);
        }


        /// <summary> Finishes the drag. </summary>
        public void FinishDrag()
        {
            // Finish is sent only to a drag that the groups component accepted.
            if (this.dragStartHandled)
                this.view.GroupsComponent.DragFinishHandler();

            // Reset every time, so the next drag starts with no leftover state.
            this.dragStartHandled = false;
        }


        /// <summary> Wheels the specified center. </summary>
        /// <param name="center">The center.</param>
        /// <param name="value">The value.</param>
        public bool Wheel(Vector2 center, float value) => this.IsActive;


        /// <summary> Zooms the gesture. </summary>
        /// <param name="center">The center.</param>
        /// <param name="value">The value.</param>
        public bool ZoomGesture(Vector2 center, float value) => this.IsActive;

        #endregion
    }
}
