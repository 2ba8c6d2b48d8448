/*
 * Registers files in a project as MISC data-links items and looks them up in the project item
 * tree. AddPnPMiscFile creates the item, fills in its paths and title, attaches it to a parent,
 * commits the row and tells the owning plant project's document service about it. It returns the
 * PnPDrawingGuid read from the new row. FindMiscFile walks folders recursively, and fingerprint
 * lookups go to the base with the fixed kind "Misc".
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	using Autodesk.ProcessPower.Common;
	using Autodesk.ProcessPower.DataLinks;
	using Autodesk.ProcessPower.DataObjects;
	using Autodesk.ProcessPower.DataObjects.Synchronization;
	using System;
	using System.Collections.Generic;
	using System.IO;

	public abstract class AbstractMiscProject : Project
	{
		public virtual string AddPnPMiscFile(string sFile, string parentGuid, string sTitle, ref bool FileAlreadyExists)
		{
			int itemId;
			// A negative id from CreateItem counts as failure and yields an empty string.
			if ((itemId = DataLinksManager.CreateItem("MISC", sTitle)) < 0)
				return string.Empty;
			PnPProjectMiscItem miscItem = GetMiscItem(itemId);
			if (miscItem == null)
				return string.Empty;
			PnPDatabase pNPDatabase = DataLinksManager.GetPnPDatabase();
			PnPRow anItem = pNPDatabase.GetRow(itemId);
			if (anItem == null)
				return string.Empty;
			// The GUID is read before the update, because it is both the return value and the key
			// used to find the project item for the notification.
			string text = Convert.ToString(anItem["PnPDrawingGuid"]);
			// Holds only this row's id, so AcceptChanges and RejectChanges act on this item alone.
			PnPRowIdArray pNPRowIdArray = [];
			pNPRowIdArray.AddLast(itemId);
			try
			{
				// The relative path is taken from the folder that holds the project XML file.
				string directoryName = Path.GetDirectoryName(ProjectXmlFile);
				miscItem.RelativeFileName = FileHelper.RelativePathTo(directoryName, sFile);
				miscItem.UniversalFileName = ShareCollection.PathToUnc(sFile);
				miscItem.AbsoluteFileName = sFile;
				miscItem.Title = sTitle;
				miscItem.UpdateRow(anItem);
				SetItemParent(itemId, parentGuid, true);
				pNPDatabase.AcceptChanges(pNPRowIdArray);
				// No notification is sent when there is no owner or document service, or when the
				// GUID does not resolve to a PnPProjectFile.
				if (OwnerPlantProject != null && OwnerPlantProject.DocumentService != null)
				{
					if (GetProjectItem(text) is PnPProjectFile projectItem)
						OwnerPlantProject.DocumentService.ProjectFileAdded(projectItem);
				}
				return text;
			}
			catch
			{
				// Any exception from path conversion, the update, parenting or the notification
				// rejects this row's pending changes, and the method returns an empty string.
				pNPDatabase.RejectChanges(pNPRowIdArray);
			}
			return string.Empty;
		}

		public PnPProjectMiscItem GetMiscItem(string itemguid) => FindProjectItem(itemguid) as PnPProjectMiscItem;

		public PnPProjectMiscItem GetMiscItem(int itemid) => FindProjectItem(itemid) as PnPProjectMiscItem;

		/// <summary>
		/// Searches depth-first: a folder's children are searched before its later siblings, and
		/// the first hit ends the search. The match is case-insensitive against the absolute, UNC
		/// or relative name, so str may be given in any of these forms; null items gives null.
		/// </summary>
		public virtual PnPProjectMiscItem FindMiscFile(List<PnPProjectItem> items, string str)
		{
			PnPProjectMiscItem result = null;
			if (items == null)
				return null;
			foreach (PnPProjectItem item in items)
			{
				if (item.ItemType == PnPProjectItemType.Folder)
				{
					if ((result = FindMiscFile(((PnPProjectFolder)item).Children, str)) == null)
						continue;
					break;
				}
				if (item.ItemType != PnPProjectItemType.MiscFile)
					continue;
				PnPProjectMiscItem pNPProjectMiscItem = (PnPProjectMiscItem)item;
				if (string.Compare(pNPProjectMiscItem.AbsoluteFileName, str, true) == 0 ||
				    string.Compare(pNPProjectMiscItem.UniversalFileName, str, true) == 0 ||
				    string.Compare(pNPProjectMiscItem.RelativeFileName, str, true) == 0)
				{
					result = pNPProjectMiscItem;
					break;
				}
			}
			return result;
		}

		public override string ProjectFileItemType => "MISC";

		/// <summary>
		/// Forwards to the base overload with the fixed kind "Misc" and the same ref outputs.
		/// </summary>
		public override string GetFingerprintGuid(string sFile, string sTitle, ref bool bSameFileAlreadyExists, ref PnPSyncConflicts conflicts) =>
			GetFingerprintGuid(sFile, sTitle, "Misc", ref bSameFileAlreadyExists, ref conflicts);
	}
}
