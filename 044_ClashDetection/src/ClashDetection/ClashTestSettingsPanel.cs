/*
 * Holds the settings info fields and picker dropdowns for clash tests, and hands control of them
 * to an IEditItem chosen by how many tests are selected: empty, single or multi. On every
 * selection change, the old edit item releases the view, every info field is hidden, and the new
 * item's SetView shows and fills the fields it needs. Locale refreshes, test-change notifications,
 * input consumption and input logging are all forwarded to the current edit item. As an
 * IToggleConsumer, the panel takes input only while it is visible and its edit item reports itself
 * active.
 */
using System.Collections.Generic;
using ClashDetection.TestPanel;
using ClashDetection.TestPanel.Info;
using info;
using input2;
using UnityEngine;

namespace ClashDetection
{
    public class ClashTestSettingsPanel : MonoBehaviour, IToggleConsumer 
    {
        /// <summary>
        /// The active flag of this transform's game object is what Visible reads and writes.
        /// </summary>
        [SerializeField] private RectTransform rt;

        /// <summary>
        /// Passed once in Awake to the three multi-value views that lay out their contents against
        /// a width budget.
        /// </summary>
        [SerializeField] private float availableWidthForFields;
        
        [SerializeField] public GUIGesturesHandler5 gestureBlockers;
        
        [Header("Fields")]
        [SerializeField] public SelectedTestsInfo selectedTestsInfo;
        
        [SerializeField] public WarningInfo warningInfo;
        
        [SerializeField] public TitleEditableInfo titleInfo;
        
        [SerializeField] public SelectionEditableInfo selectionInfo;
        
        [SerializeField] public ClashIssueViewSettingsEditableInfo clashIssueViewSettingsInfo;
        
        [SerializeField] public TypeEditableInfo typeInfo;
        
        [SerializeField] public LevelModelsEditableInfo levelModelsInfo;
        
        [SerializeField] public GridModelsEditableInfo gridModelsInfo;

        [SerializeField] public IgnoreClashesEditableInfo ignoreClashesInfo;
        
        [SerializeField] public MetaDataEditableInfo metaDataInfo;
        
        [SerializeField] public GroupingEditableInfo groupingInfo;
        
        [SerializeField] public IssueAutomationEditableInfo automationInfo;

        [SerializeField] public AccessRightsEditableInfo whoCanEditInfo;
        
        [SerializeField] public LabelsEditableInfo tagsInfo;
        
        [SerializeField] public SingleButtonInfo importSettingsInfo;
        
        [SerializeField] public SingleButtonInfo checkoutTestsInfo;
        
        [SerializeField] public IssueAutomationMultipleActionsInfo multiActionsInfo;
        
        [SerializeField] public ListMultipleAddRemoveInfoView labelsMultipleInfo;
        
        [SerializeField] public CaptionFillerInfo captionFillerInfo;

        [SerializeField] public SingleButtonInfo accessRightsMultiInfo;
        
        [Header("Editors")]
        [SerializeField] public PriorityPickerDropdown priorityPicker;
        
        [SerializeField] public SimpleDeadlinePickerDropdown deadlinePicker;
        
        [SerializeField] public ListInfoPickerDropdown stampPicker;
        
        [SerializeField] public ListInfoPickerDropdown customTypePicker;
        
        [SerializeField] public GUIMarkerEditTags6 labelsPicker;
        
        [SerializeField] public DropdownItemSimple dropdownItemSimple;
        
        [SerializeField] public UserInfoWithDetailDropdownItem userDropdownItem;

        [SerializeField] public StampDropdownItem dropdownItemStamp;
        
        [SerializeField] public CustomTypeDropdownItem dropdownItemCustomType;
        
        [SerializeField] public DynamicDropdown.LocalDynamicDropdown dynamicDropdown;
        
        /// <summary>
        /// Starts as an empty edit item, so RefreshLocale, Consume and the other forwarders have a
        /// target before any selection is made.
        /// </summary>
        private IEditItem editItem = new ClashTestEmptyEditItem();

        public bool Visible
        {
            get { return rt.gameObject.activeSelf;}
            set { rt.gameObject.SetActive(value); }
        }

        /// <summary>
        /// Widths are pushed before any edit item shows these views, so they are laid out with the
        /// budget from their first use.
        /// </summary>
        private void Awake()
        {
            labelsMultipleInfo.SetTotalAvailableWidth(availableWidthForFields);
            multiActionsInfo.assigneeInfo.SetTotalAvailableWidth(availableWidthForFields);
            multiActionsInfo.deadlineInfo.SetTotalAvailableWidth(availableWidthForFields);
        }
        
        public void RefreshLocale()
        {
            editItem.RefreshLocale();
        }
        
        public void ProcessTestChanged(ClashTestDataWrapper clashTest)
        {
            editItem.ProcessTestChanged(clashTest);
        }

        /// <summary>
        /// A null test maps to the empty item. Any other test gets a single-test item.
        /// </summary>
        public void RefreshSelection(ClashTestDataWrapper singleClashTest)
        {
            IEditItem newEditItem;
            if (singleClashTest == null)
            {
                newEditItem = new ClashTestEmptyEditItem();
            }
            else
            {
                newEditItem = new ClashTestSingleEditItem(singleClashTest);
            }
            SetEditItem(newEditItem);
        }

        /// <summary>
        /// Count rule: null or 0 gives the empty item, 1 gives a single item over that test, and 2
        /// or more gives a multi item over the same list. For example, three selected tests give
        /// ClashTestMultiEditItem(clashTests).
        /// </summary>
        public void RefreshSelection(List<ClashTestDataWrapper> clashTests)
        {
            IEditItem newEditItem;
            if (clashTests == null || clashTests.Count == 0)
            {
                newEditItem = new ClashTestEmptyEditItem();
            }
            else if (clashTests.Count == 1)
            {
                newEditItem = new ClashTestSingleEditItem(clashTests[0]);
            }
            else
            {
                newEditItem = new ClashTestMultiEditItem(clashTests);
            }
            
            SetEditItem(newEditItem);
        }

        /// <summary>
        /// Equivalent to RefreshSelection(null): it drops the current item and leaves all info
        /// fields hidden.
        /// </summary>
        public void ClearSelection()
        {
            SetEditItem(new ClashTestEmptyEditItem());
        }

        /// <summary>
        /// Order matters here. The old item releases the view first, then all fields are hidden so
        /// nothing shown for the previous selection survives. The field is then pointed at the new
        /// item before SetView runs, so editItem already refers to the new item during SetView.
        /// </summary>
        private void SetEditItem(IEditItem newEditItem)
        {
            editItem.ReleaseView();
            HideAllInfoFields();
            editItem = newEditItem;
            newEditItem.SetView(this);
        }

        /// <summary>
        /// Hides all twenty fields declared under the Fields header; the editor dropdowns are not
        /// touched. A new info field added to the panel must also be hidden here, or it stays
        /// visible after the selection changes.
        /// </summary>
        private void HideAllInfoFields()
        {
            selectedTestsInfo.Visible = false;
            warningInfo.Visible = false;
            titleInfo.Visible = false;
            selectionInfo.Visible = false;
            clashIssueViewSettingsInfo.Visible = false;
            typeInfo.Visible = false;
            levelModelsInfo.Visible = false;
            gridModelsInfo.Visible = false;
            metaDataInfo.Visible = false;
            groupingInfo.Visible = false;
            automationInfo.Visible = false;
            whoCanEditInfo.Visible = false;
            tagsInfo.Visible = false;
            importSettingsInfo.Visible = false;
            checkoutTestsInfo.Visible = false;
            multiActionsInfo.Visible = false;
            captionFillerInfo.Visible = false;
            accessRightsMultiInfo.Visible = false;
            labelsMultipleInfo.Visible = false;
            ignoreClashesInfo.Visible = false;
        }

        /// <summary>
        /// Requires both the panel's own visibility and the current edit item's state, so a hidden
        /// panel never claims input.
        /// </summary>
        public bool IsActive => Visible && editItem.IsActive;
        
        public void Consume(IReusableData inputData)
        {
            editItem.Consume(inputData);
        }

        /// <summary>
        /// Writes a heading, then indents the edit item's own log lines by one tab. AddTab and
        /// RemoveTab must stay paired so later log entries are not left indented.
        /// </summary>
        public void Fill(Input2Log log)
        {
            log.Add("Clash test settings panel");
            log.AddTab();
            editItem.Fill(log);
            log.RemoveTab();
        }
    }
}
