/*
 * Holds the scene references that the sync preview popup fills: header texts, a fixed pool of
 * summary lines, the new-issue choice elements with their radio group and two option buttons, and
 * the OK button label.
 */
using ClashDetection.GroupingPopupComponents;
using ClashDetection.GroupingPopupComponents.SelectionAB;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ClashTestsSyncPreviewPopupView : PopupBaseView
    {
        public Text topHeaderText;
        public Text headerText;
        /// <summary>
        /// Fixed pool whose size caps how many summary lines Open can show.
        /// </summary>
        public List<Text> lines;
        public List<GameObject> NewIssueElements;
        public Text radioButtonsCaption;
        public ClashIssueViewSettings.RadioGroup RadioGroup;
        public RadioGroupButton SyncRewiewedRadioButton;
        public RadioGroupButton SyncAllRadioButton;
        public Text ButtonOkText;
    }
}
