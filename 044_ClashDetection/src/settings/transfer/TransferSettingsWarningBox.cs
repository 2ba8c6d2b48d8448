/*
 * Shows a modal box that explains why one settings option can only partly be transferred, or
 * cannot be transferred, to the chosen target projects. ShowForOption sorts a validation result
 * into restricted-on-all, limited-on-all, limited-on-some or restricted-on-some. It then picks
 * text by option type and, in some cases, by import or export. The all-projects cases use a
 * compact text-only view, and the some-projects cases list the affected projects between upper and
 * lower text. The OK button, Escape and Return hide the box, and while it is visible it consumes
 * all input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using input2;
using static ralveto.JsonSerializable.ProjectSettings;
using UI;
using UnityEngine;
using UnityEngine.UI;
using Input2 = input2.Input2;

namespace settings.transfer
{

public class TransferSettingsWarningBox : MonoBehaviour, IToggleConsumer
{
	/// <summary>
	/// Show and Hide toggle canvas.enabled, which is what this property reflects to the input
	/// system.
	/// </summary>
	public bool IsActive => canvas.isActiveAndEnabled;

	[SerializeField] private Canvas canvas;
	
	[Header("Optional Blocks")]
	[SerializeField] private GameObject projectsScrollBlock;
	[SerializeField] private GameObject lowerDescriptionBlock;
	
	[Header("Text Fields")]
	[SerializeField] private ZText titleTF;
	[SerializeField] private ZText upperDescriptionTF;
	[SerializeField] private ZText lowerDescriptionTF;
	[SerializeField] private ZText projectsTF;
	
	[Header("Action Buttons")]
	[SerializeField] private Button okBtn;
	
	private List<TriggerData> triggers;
	
	private void Start()
	{
		// Escape and Return are both bound to the OK button, so either key closes the box.
		triggers = new List<TriggerData>
		{
			UIHelperShared.Generate(okBtn, new HotKeyConfig(KeyCode.Escape)),
			UIHelperShared.Generate(okBtn, new HotKeyConfig(KeyCode.Return)),
		};
		okBtn.onClick.AddListener(Hide);
		
		// The box registers as an input blocker once at Start; its Consume swallows input while it
		// is active.
		Input2.Instance.RegisterBlocker(this);
	}
	
	/// <summary>
	/// The checks run in order, and the first match wins. With 4 targets: transferable 0 and
	/// restricted 4 gives restricted-on-all; transferable 4 and limited 4 gives limited-on-all;
	/// transferable 4 and limited 2 gives limited-on-some; transferable 2 and restricted 2 gives
	/// restricted-on-some. Transferable 0 with restricted 3 matches none and shows the
	/// unknown-error text.
	/// </summary>
	public void ShowForOption(int allTargetProjectsCount, OptionRightsValidationResult optionData, TransferOperation transferType)
	{
		if (optionData.transferableTargetProjects.Count == 0 && optionData.restrictedTargetProjects.Count == allTargetProjectsCount)
		{
			ShowTransferRestrictedForAllProjects(optionData, transferType);
		}
		else if (optionData.transferableTargetProjects.Count == allTargetProjectsCount && optionData.limitedTargetProjects.Count == allTargetProjectsCount)
		{
			ShowTransferLimitedForAllProjects(optionData, transferType);
		}
		else if (optionData.transferableTargetProjects.Count == allTargetProjectsCount && optionData.limitedTargetProjects.Count > 0)
		{
			ShowTransferLimitedForSomeProjects(optionData, transferType);
		}
		else if (optionData.transferableTargetProjects.Count > 0 && optionData.restrictedTargetProjects.Count > 0)
		{
			ShowTransferRestrictedForSomeProjects(optionData, transferType);
		}
		// Some error occured
		else
		{
			ShowCompactView(UserText.UnknownError);
		}

		// The canvas is enabled only after the texts and blocks are set.
		canvas.enabled = true;
	}
	
	public void Hide()
	{
		canvas.enabled = false;
	}
	
	/// <summary>
	/// Where texts differ by direction, Import uses the single-project text and Export uses the
	/// multi-project text; any other operation leaves the description empty. Types not listed log
	/// an error and show a generic message.
	/// </summary>
	private void ShowTransferRestrictedForAllProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
	{
		string description = string.Empty;
		
		switch (optionData.type)
		{
			case OptionType.Tags:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProject;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProjects;
				}
				break;
				
			case OptionType.SharedIssueFilters:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProjects;
				}
				break;
			
			case OptionType.StampTemplates:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProjects;
				}
				break;
			
			case OptionType.UsersAndPermissions:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProjects;
				}
				break;

			case OptionType.Dashboards:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsTransferImpossibleNeedAdminRightsOnProject;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsTransferImpossibleNeedAdminRightsOnProjects;
				}
				break;

			case OptionType.IssueWorkflows:
				description = "Project.Settings.Transfer.IssueWorkflows.EvvirelPlusSingleProjectWarning".LocalizeString();
				break;
			
			case OptionType.CustomObjectProperties:
				description = "Project.Settings.Transfer.CustomObjectProperties.RestrictedOnAllProjects".LocalizeString();
				break;
			
			case OptionType.SharedSearchSets:
				description = "Project.Settings.Transfer.SharedSearchSets.RestrictedOnAllProjects".LocalizeString();
				break;
			
			case OptionType.SharedAppearanceTemplates:
				description = "Project.Settings.Transfer.SharedAppearanceTemplates.RestrictedOnAllProjects".LocalizeString();
				break;
			
			case OptionType.SharedFavoriteProperties:
				description = "Project.Settings.Transfer.SharedFavoriteProperties.RestrictedOnAllProjects".LocalizeString();
				break;
			
			case OptionType.ClashSyncSettings:
				description = "Project.Settings.Transfer.ClashSyncSettings.RestrictedOnAllProjects".LocalizeString();
				break;
			
			default:
				description = UserText.UnexpectedErrorSimple;
				Debug.LogErrorFormat("Unexpected call ShowTransferRestrictedForAllProjects on option type {0}", optionData.type);
				break;
		}

		ShowCompactView(description);
	}

	/// <summary>
	/// Only dashboards and reports have limited-transfer texts; any other type logs an error.
	/// </summary>
	private void ShowTransferLimitedForAllProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
	{
		string description = string.Empty;
		
		switch (optionData.type)
		{
			case OptionType.Dashboards:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsImportDashboardsLimitedNeedAllRights;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsExportDashboardsLimitedNeedAllRights;
				}
				break;
			
			case OptionType.Reports:
				if (transferType == TransferOperation.Import)
				{
					description = UserText.SettingsImportReportsLimitedNeedAllRights;
				}
				else if (transferType == TransferOperation.Export)
				{
					description = UserText.SettingsExportReportsLimitedNeedAllRights;
				}
				break;
			
			default:
				description = UserText.UnexpectedErrorSimple;
				Debug.LogErrorFormat("Unexpected call ShowTransferLimitedForAllProject on option type {0}", optionData.type);
				break;
		}

		ShowCompactView(description);
	}

	/// <summary>
	/// transferType is not consulted here; the same text is used for either direction, and the
	/// limited projects are listed.
	/// </summary>
	private void ShowTransferLimitedForSomeProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
	{
		string description = string.Empty;
		
		switch (optionData.type)
		{
			case OptionType.Dashboards:
				description = UserText.SettingsExportDashboardsLimitedNeedRightsOnProjects;
				break;
			
			case OptionType.Reports:
				description = UserText.SettingsExportReportsLimitedNeedRightsOnProjects;
				break;
			
			default:
				description = UserText.UnexpectedErrorSimple;
				Debug.LogErrorFormat("Unexpected call ShowTransferLimitedForSomeProjects on option type {0}", optionData.type);
				break;
		}

		ShowFullView(description, optionData.limitedTargetProjects);
	}

	/// <summary>
	/// Lists the restricted projects beneath the description.
	/// </summary>
	private void ShowTransferRestrictedForSomeProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
	{
		string description = string.Empty;
		
		switch (optionData.type)
		{
			case OptionType.Tags:
				description = UserText.SettingsExportTagsRestrictedNeedRights;
				break;
				
			case OptionType.SharedIssueFilters:
				description = UserText.SettingsExportFiltersRestrictedNeedRights;
				break;
			
			case OptionType.StampTemplates:
				description = UserText.SettingsExportStampsRestrictedNeedRights;
				break;
			
			case OptionType.UsersAndPermissions:
				description = UserText.SettingsExportUsersRestrictedNeedAdminRights;
				break;

			case OptionType.Dashboards:
				description = UserText.SettingsExportDashboardsRestrictedNeedAdminRights;
				break;

			case OptionType.IssueWorkflows:
				description = "Project.Settings.Transfer.IssueWorkflows.EvvirelPlusMultiProjectWarning".LocalizeString();
				break;
			
			case OptionType.CustomObjectProperties:
				description = "Project.Settings.Transfer.CustomObjectProperties.RestrictedOnSomeProjects".LocalizeString();
				break;
			
			case OptionType.SharedSearchSets:
				description = "Project.Settings.Transfer.SharedSearchSets.RestrictedOnSomeProjects".LocalizeString();
				break;
			
			case OptionType.SharedAppearanceTemplates:
				description = "Project.Settings.Transfer.SharedAppearanceTemplates.RestrictedOnSomeProjects".LocalizeString();
				break;
			
			case OptionType.SharedFavoriteProperties:
				description = "Project.Settings.Transfer.SharedFavoriteProperties.RestrictedOnSomeProjects".LocalizeString();
				break;
			
			case OptionType.ClashSyncSettings:
				description = "Project.Settings.Transfer.ClashSyncSettings.RestrictedOnSomeProjects".LocalizeString();
				break;
			
			default:
				description = UserText.UnexpectedErrorSimple;
				Debug.LogErrorFormat("Unexpected call ShowTransferRestrictedForSomeProjects on option type {0}", optionData.type);
				break;
		}

		ShowFullView(description, optionData.restrictedTargetProjects);
	}

	/// <summary>
	/// Splits the text at "|", or else at "{0}", so the part before the marker sits above the
	/// project list and the part after sits below. "A|B" gives upper "A" and lower "B"; any parts
	/// after the second are not shown.
	/// </summary>
	private void ShowFullView(string description, List<ProjectWrapper> projects)
	{
		string[] descriptionParts;
		if (description.Contains("|"))
		{
			descriptionParts = description.Split("|");
		}
		else if (description.Contains("{0}"))
		{
			descriptionParts = description.Split("{0}");
		}
		else
		{
			descriptionParts = new[] { description };
		}
		
		upperDescriptionTF.text = descriptionParts[0];
		lowerDescriptionTF.text = descriptionParts.Length > 1 ? descriptionParts[1] : string.Empty;
		// Passes ",\n" as the separator between project entries.
		projectsTF.text = projects.FormStringGeneric(",\n");
		
		projectsScrollBlock.SetActive(true);
		lowerDescriptionBlock.SetActive(true);
	}

	/// <summary>
	/// The lower text field keeps its old text, but its block and the project list are hidden.
	/// </summary>
	private void ShowCompactView(string description)
	{
		upperDescriptionTF.text = description;
		
		projectsScrollBlock.SetActive(false);
		lowerDescriptionBlock.SetActive(false);
	}

	#region Input2

	/// <summary>
	/// Triggers run first, then all remaining input is consumed, so nothing behind the box reacts
	/// while it is open.
	/// </summary>
	public void Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		// Logs the box's name and then its triggers.
		log.Add(nameof(TransferSettingsWarningBox));
		UIHelperShared.Fill(log, triggers, true);
	}

	#endregion
}
}
