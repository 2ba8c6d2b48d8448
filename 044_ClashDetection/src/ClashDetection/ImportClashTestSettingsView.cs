/*
 * Holds the import-settings popup's UI references: the source test dropdown and its caption, the
 * select-all toggle and twelve option toggles, their captions, two warning captions, and the Next
 * button caption.
 */
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using UnityEngine.Rendering;

namespace ClashDetection
{
	public class ImportClashTestSettingsView : PopupBaseView
	{
		/// <summary>
		/// A warning line set up in the Unity inspector as a container object plus its text.
		/// </summary>
		[System.Serializable]
		public struct WarningCaption
		{
			[SerializeField]
			GameObject container;
			[SerializeField]
			Text       text;

			public string Text
			{
				get => text.text;
				set
				{
					// Null or empty text hides the container and any other text shows it; for
					// example, assigning string.Empty clears a category warning.
					container.gameObject.SetActive(!string.IsNullOrEmpty(value));
					text.text = value;
				}
			}
		}
		
		public AppProfiler.Dropdown ClashTestDropdown;
		public AppProfiler.DropdownButton ClashTestDropdownButton;
		public Text SelectedClashTestCaption;
		public ToggleButton6 SelectAllToggle;
		public ToggleButton6 ClashTypeToggle;
		public WarningCaption ClashTypeWarning;
		public ToggleButton6 LevelsModelToggle;
		public ToggleButton6 GridsModelToggle;
		public ToggleButton6 GroupingAndGroupsNamingToggle;
		public ToggleButton6 ClashNamingToggle;
		public WarningCaption ClashingNameWarning;
		public ToggleButton6 MetadataToggle;
		public ToggleButton6 ClashViewIssueScreenshotToggle;
		public ToggleButton6 IssueAutomationToggle;
		public ZText IssueAutomationToggleCaption;
		public ToggleButton6 AdvancedAutomationLocationsToggle;
		public ToggleButton6 ClashTestEditorsToggle;
		public ToggleButton6 IgnoreClashesToggle;
		public ToggleButton6 LabelsToggle;
		public Text LabelsToggleCaption;
		
		public Text ButtonNextCaption;
	}
}
