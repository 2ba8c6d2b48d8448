/*
 * Turns a search set tree into dropdown entries and tracks which folder is selected. Refresh
 * stores the user's rights to shared sets, rebuilds the flat entry list by walking the tree
 * depth-first, and then selects a folder. Each entry's click handler calls SelectFolder, which
 * updates the selected-folder label, the shared icon, SelectedFolderGuid/SelectedFolderIsShared
 * and the info caption.
 */
using System;
using System.Collections.Generic;
using aux;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace SSet
{
	public class SearchSetsFolderDropdownController
	{
		/// <summary>
		/// Bundles the views the controller writes to; textInfo may be null, in which case no info
		/// caption is shown.
		/// </summary>
		public class ContextView
		{
			public readonly SearchSetsFolderDropdown foldersListDropdown;
			[CanBeNull]
			public readonly Text textInfo;
			public readonly Text textSelectedFolder;
			public readonly Image iconSelectedFolderIsShared;
			public readonly Sprite spriteShared;

			public ContextView(SearchSetsFolderDropdown foldersListDropdown, Text textSelectedFolder, Image iconSelectedFolderIsShared,
				Sprite spriteShared, Text textInfo = null)
			{
				this.foldersListDropdown = foldersListDropdown;
				this.textInfo = textInfo;
				this.textSelectedFolder = textSelectedFolder;
				this.iconSelectedFolderIsShared = iconSelectedFolderIsShared;
				this.spriteShared = spriteShared;
			}
		}

		private ContextView contextView;

		private readonly List<SearchSetsFolderDropdown.Data> foldersListDropdownOptions = new List<SearchSetsFolderDropdown.Data>();
		private readonly string rootFolderName = UserText.SS_CreateSearchSet_RootFolderName;
		/// <summary>
		/// Added once per nesting level to build the indentation prefix.
		/// </summary>
		private const string SpaceElement = " . ";
		private bool hasRightsToManageSharedSets = false;

		public Guid SelectedFolderGuid { get; private set; }
		public bool SelectedFolderIsShared { get; private set; }

		public SearchSetsFolderDropdownController(ContextView ctx)
		{
			this.contextView = ctx;
		}
		
		public void Refresh(Guid selectedFolderGuid, bool isFolderShared, bool _hasRightsToManageSharedSets, IEnumerable<MarkerSearchSetWrapper> topLevelMarkers)
		{
			hasRightsToManageSharedSets = _hasRightsToManageSharedSets;
			RebuildFoldersList(topLevelMarkers);
			// The label always shows the root name here, while the Guid and shared flag come from
			// the arguments.
			SelectFolder(rootFolderName, selectedFolderGuid, isFolderShared);
		}
		
		public void SelectFolder(string name, Guid guid, bool isFolderShared)
		{
			contextView.textSelectedFolder.text = name;
			contextView.iconSelectedFolderIsShared.gameObject.SetActive(isFolderShared);
			SelectedFolderGuid = guid;
			SelectedFolderIsShared = isFolderShared;
			RefreshInfoCaption(isFolderShared);
		}

		public void Clear()
		{
			contextView.foldersListDropdown.Clear();
		}

		private void RebuildFoldersList(IEnumerable<MarkerSearchSetWrapper> topLevelData)
		{
			foldersListDropdownOptions.Clear();
			
			// The root entry always comes first and selects Guid.Empty as not shared.
			var rootData = new SearchSetsFolderDropdown.Data(rootFolderName, string.Empty, null, () =>
			{
				SelectFolder(rootFolderName, Guid.Empty, false);
			});
			
			foldersListDropdownOptions.Add(rootData);
			
			foreach (var markerWrapper in topLevelData)
			{
				AddFolderToDropdown(String.Empty, string.Empty, markerWrapper);
			}
			
			contextView.foldersListDropdown.Refresh(foldersListDropdownOptions);
		}

		/// <summary>
		/// Example: top-level folder A with child B. A gets path "/" and selects as "A"; B gets
		/// prefix " . ", path " . /" and selects as "A/B".
		/// </summary>
		private void AddFolderToDropdown(string hierarchyPrefix, string fullPath, MarkerSearchSetWrapper marker)
		{
			// A non-folder is skipped together with its whole subtree.
			if (!marker.markerSearchSet.IsFolder())
				return;
			
			// Without rights, a shared folder and every folder under it are left out.
			if (marker.markerSearchSet.IsShared() && !hasRightsToManageSharedSets) 
				return;

			var data = new SearchSetsFolderDropdown.Data(marker.markerSearchSet.Name, $"{hierarchyPrefix}/",
				marker.markerSearchSet.IsShared()?contextView.spriteShared:null, () =>
				{
					SelectFolder($"{fullPath}{marker.markerSearchSet.Name}", marker.markerSearchSet.GUID, marker.markerSearchSet.IsShared());
				});
			
			foldersListDropdownOptions.Add(data);
			
			marker.children.ForEach(c => AddFolderToDropdown($"{hierarchyPrefix}{SpaceElement}", $"{fullPath}{marker.markerSearchSet.Name}/", c));
		}


		
		/// <summary>
		/// Precedence: no rights gives the no-rights caption; otherwise a shared folder gives the
		/// shared caption; otherwise the not-shared caption.
		/// </summary>
		private void RefreshInfoCaption(bool isFolderShared)
		{
			if(contextView.textInfo == null)
				return;
			
			var infoCaption = UserText.SS_CreateSearchSet_InfoNotSharedSet;

			if (hasRightsToManageSharedSets == false)
			{
				infoCaption = UserText.SS_CreateSearchSet_InfoNoRights;
			}
			else if (isFolderShared)
			{
				infoCaption = UserText.SS_CreateSearchSet_InfoSharedSet;
			}

			contextView.textInfo.text = infoCaption;
		}
	}
}
