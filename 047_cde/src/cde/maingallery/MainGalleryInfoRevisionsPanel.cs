/*
 * Side panel with two tabs, item info and revision history, for the current gallery selection.
 * Init creates the info panel and revision table from prefabs, forwards their events through this
 * panel's own events, and wires the tab buttons; it must run before any other call. Selecting an
 * item marks both tabs' data stale, and RefreshState shows the chosen tab and reloads only that
 * tab when stale, so the hidden tab loads on first switch. Folders and an empty selection force
 * the info tab and disable the revisions button.
 */
using RevisionStory;
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;
using static ralveto.Project;


namespace cde.maingallery {
    public class MainGalleryInfoRevisionsPanel : MonoBehaviour {
        /// <summary>
        /// Serializable so the inspector can assign the button, its label and its underline
        /// together.
        /// </summary>
        [Serializable]
        public class SelectableButton {
            public Button Button;
            public Text Text;
            public Image BottomLine;
        }

        public static class SelectSwitchButtonStyles {
            public enum SwitchStyle {
                Selected,
                Unselected,
                Disabled
            }

            /// <summary>
            /// Selected uses a medium font and a 2-unit blue underline; the other styles use a
            /// 1-unit underline. Only the underline height changes, and its width is kept. Disabled
            /// also turns off the Button component, so clicks do nothing.
            /// </summary>
            public static void DisplaySelection(SelectableButton button, SwitchStyle style) {
                switch(style) {
                    case SwitchStyle.Selected: {
                        button.Text.font = FontsDef.RobotoMedium;
                        button.Text.color = ColorsDef.gb_dark_gray;
                        button.BottomLine.color = ColorsDef.base_blue;
                        button.BottomLine.rectTransform.sizeDelta = new Vector2(button.BottomLine.rectTransform.sizeDelta.x, 2);
                        button.Button.enabled = true;
                        break;
                    }
                    case SwitchStyle.Unselected: {
                        button.Text.font = FontsDef.RobotoLight;
                        button.Text.color = ColorsDef.base_gray;
                        button.BottomLine.color = ColorsDef.gb_def;
                        button.BottomLine.rectTransform.sizeDelta = new Vector2(button.BottomLine.rectTransform.sizeDelta.x, 1);
                        button.Button.enabled = true;
                        break;
                    }
                    case SwitchStyle.Disabled: {
                        button.Text.font = FontsDef.RobotoLight;
                        button.Text.color = ColorsDef.gb_def;
                        button.BottomLine.color = ColorsDef.gb_def;
                        button.BottomLine.rectTransform.sizeDelta = new Vector2(button.BottomLine.rectTransform.sizeDelta.x, 1);
                        button.Button.enabled = false;
                        break;
                    }
                    default: {
                        // Only reachable with a value cast outside the three defined styles.
                        throw new NotImplementedException(style.GetType() + " " + style.ToString());
                    }
                }
            }
        }
        [SerializeField] RectTransform container;

        [Header("Switch Info/Revisions History")]
        [SerializeField] SelectableButton infoButton;
        [SerializeField] SelectableButton revisionHistoryButton;

        [Header("Info")]
        [SerializeField] GameObject infoHolder;
        [SerializeField] CdeInfoPanel cdeInfoViewPrefab;

        [Header("Revisions History")]
        [SerializeField] GameObject revisionHistoryContent;
        [SerializeField] RevisionsStoryTable revisionStoryTablePrefab;




        /// <summary>
        /// Created in Init. The null checks in the refresh methods cover calls made before Init.
        /// </summary>
        RevisionsStoryTable storyTable;

        IMainGalleryItemModel selectedItem;

        /// <summary>
        /// Created in Init around the instantiated info panel; also null until then.
        /// </summary>
        ICdeInfoFassad infoPanelFassad;

        /// <summary>
        /// The tab last requested. RefreshSelectedItem reuses it, so a new file selection keeps the
        /// same tab. For a folder it keeps its old value even though the info tab is forced on
        /// screen.
        /// </summary>
        bool displayingInfo;

        /// <summary>
        /// Staleness flags. Selection changes reset both to false, and each is set true only after
        /// that tab's data has been loaded.
        /// </summary>
        bool hasActualInfoData;
        bool hasActualRevisionData;

        /// <summary>
        /// Panel width in layout units, applied to the container in Init.
        /// </summary>
        public const float Width = 255;

        public event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;

        public event Action OnOpenAsDoc;

        public event Action OnOpenFileFolder;

        /// <summary>
        /// Raised on a double-click in the revision table, with the revision item to open.
        /// </summary>
        public event Action<NN<IRevisionItem>> OnOpenSelectedItemWithSpecificRevisionRequested;

        public void Init() {
            this.container.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Width);
            var infoPanelObj = UnityEngine.Object.Instantiate(cdeInfoViewPrefab,
                                                              this.infoHolder.gameObject.transform);
            this.infoPanelFassad = new CdeInfoFassad(infoPanelObj);
            this.infoPanelFassad.OnChangeSelectedItemAvailableOfflineRequested += InfoPanelFacade_OnChangeSelectedItemAvailableOfflineRequested;
            this.infoPanelFassad.OnOpenAsDoc += InfoPanelFassad_OnOpenAsDoc;
            this.infoPanelFassad.OnOpenFileFolder += InfoPanelFassad_OnOpenFileFolder;



            this.storyTable = UnityEngine.Object.Instantiate(revisionStoryTablePrefab,
                                                             this.revisionHistoryContent.gameObject.transform);

            this.storyTable.OnRevisionMakeCurrent += MakeRevisionCurrent;
            this.storyTable.OnRevisionDoubleClicked += StoryTable_OnRevisionDoubleClicked;



            // Initial state before any selection: info tab shown, revisions disabled.
            // TryRefreshInfoData clears the info panel because the selection is null.
            RefreshState(shouldDisplayInfo: true, showingFile: false); //info by default;
            this.infoButton.Button.onClick.AddListener(() => {
                // Tab clicks are ignored with no selection, so the disabled-state layout stays.
                if(this.selectedItem == null) {
                    return;
                }
                var showingFile = !this.selectedItem.IsFolder;
                RefreshState(shouldDisplayInfo: true, showingFile: showingFile);
            });
            this.revisionHistoryButton.Button.onClick.AddListener(() => {
                if(this.selectedItem == null) {
                    return;
                }
                var showingFile = !this.selectedItem.IsFolder;
                RefreshState(shouldDisplayInfo: false, showingFile: showingFile);
            });
        }

        /// <summary>
        /// Resets both flags even if the same item is passed again, so the visible tab reloads.
        /// </summary>
        public void RefreshSelectedItem(IMainGalleryItemModel item) {
            this.selectedItem = item;

            this.hasActualInfoData = false;
            this.hasActualRevisionData = false;

            if(this.selectedItem != null) {
                var showingFile = !this.selectedItem.IsFolder;
                RefreshState(displayingInfo, showingFile: showingFile);
            } else {
                // With no selection, the info tab is shown and cleared, and the revisions button
                // is disabled.
                RefreshState(shouldDisplayInfo: true, showingFile: false);
            }
        }

        /// <summary>
        /// Refresh the info panel if it was requested and is still visible.
        /// 
        /// We can't just set the selected item because it might be the same as previously, so it won't be refreshed.
        /// If this step is skipped, the content of the info panel won't be refreshed;
        /// </summary>
        public void RefreshInfoIfVisible() {
            // Only the info tab is reloaded, and only when it is the remembered tab; revision data
            // is left as is.
            if(this.displayingInfo && this.selectedItem != null) {
                this.hasActualInfoData = false;
                var showingFile = !this.selectedItem.IsFolder;
                RefreshState(shouldDisplayInfo: true, showingFile: showingFile);
            }
        }

        /// <summary>
        /// Only sheet revisions are handled. After making the revision current, the table is
        /// reloaded directly rather than through the stale flag, so it shows the new current
        /// revision at once.
        /// </summary>
        void MakeRevisionCurrent(NN<IEvvirelSheetRevizion> rev) {
            var sheetDoc = GeneralHelper.CreateNN(rev.nn.GetSheetDocument());
            if (sheetDoc != null) {
                var projectRev = rev.nn.GetProjectRev();
                SheetsHelper.MakeCurrent(sheetDoc.Value.nn, projectRev.nn);
                this.TryRefreshRevisionData();
            }
        }

        void InfoPanelFacade_OnChangeSelectedItemAvailableOfflineRequested(bool available) {
            OnChangeSelectedItemAvailableOfflineRequested?.Invoke(available);
        }

        void InfoPanelFassad_OnOpenAsDoc() => this.OnOpenAsDoc?.Invoke();

        void InfoPanelFassad_OnOpenFileFolder() => this.OnOpenFileFolder?.Invoke();

        /// <summary>
        /// Converts the table's revision into a revision item before forwarding it.
        /// </summary>
        void StoryTable_OnRevisionDoubleClicked(NN<IRevision> revision) {
            var revisionItem = revision.nn.GetRevisionItem();
            OnOpenSelectedItemWithSpecificRevisionRequested?.Invoke(revisionItem);
        }

        void TryRefreshInfoData() {
            // Without the info panel the flag stays false, so the next RefreshState tries again.
            if (this.infoPanelFassad != null) {
                if (this.selectedItem == null) {
                    this.infoPanelFassad.HideAndClear();
                } else {
                    this.selectedItem.OpenInInfoPanel(this.infoPanelFassad);
                }
                this.hasActualInfoData = true;
            }
        }

        void TryRefreshRevisionData() {
            if(this.storyTable != null) {
                if (this.selectedItem == null) {
                    this.storyTable.Refresh(null);
                } else {
                    // Sheet documents read their history through a sheet holder; other items
                    // supply their own holder.
                    IRevisionsHolder holder = null;
                    var sheetDoc = this.selectedItem.sheetDoc;
                    if(sheetDoc != null) {
                        holder = new SheetRevisionsHolder(sheetDoc);
                    } else {
                        holder = this.selectedItem.GetRevisionHolder();
                    }
                    
                    this.storyTable.Refresh(holder);
                }
                this.hasActualRevisionData = true;
            }
        }

        /// <summary>
        /// Records the requested tab, styles both buttons, toggles the two holders, and loads data
        /// only for the tab that ends up visible.
        /// </summary>
        void RefreshState(bool shouldDisplayInfo, bool showingFile) {
            this.displayingInfo = shouldDisplayInfo;

            if (showingFile) {
                SelectSwitchButtonStyles.DisplaySelection(infoButton, shouldDisplayInfo ? SelectSwitchButtonStyles.SwitchStyle.Selected : SelectSwitchButtonStyles.SwitchStyle.Unselected);
                SelectSwitchButtonStyles.DisplaySelection(revisionHistoryButton, !shouldDisplayInfo ? SelectSwitchButtonStyles.SwitchStyle.Selected : SelectSwitchButtonStyles.SwitchStyle.Unselected);
                this.infoHolder.gameObject.SetActive(shouldDisplayInfo);
                this.revisionHistoryContent.gameObject.SetActive(!shouldDisplayInfo);

                if(shouldDisplayInfo) {
                    if (!this.hasActualInfoData) {
                        this.TryRefreshInfoData();
                    }
                } else {
                    if (!this.hasActualRevisionData) {
                        this.TryRefreshRevisionData();
                    }
                }
            } else {
                // Non-file case: info is always shown and revisions cannot be chosen, whatever
                // shouldDisplayInfo was.
                SelectSwitchButtonStyles.DisplaySelection(infoButton, SelectSwitchButtonStyles.SwitchStyle.Selected);
                SelectSwitchButtonStyles.DisplaySelection(revisionHistoryButton, SelectSwitchButtonStyles.SwitchStyle.Disabled);
                this.infoHolder.gameObject.SetActive(true);
                this.revisionHistoryContent.gameObject.SetActive(false);
                if(!this.hasActualInfoData) {
                    this.TryRefreshInfoData();
                }
            }
        }
    }
}
