/*
 * Builds the chain of Procore ancestors above a target folder, loading one parent per request
 * through ProcoreFolderLoader. Each loaded parent is prepended to PathToTargetFolder and announced
 * through OnRefresh, then OnRefreshWithData. Loading stops with OnSuccess at the first folder
 * whose parent_id has no value.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using Folder = amazon.lib.Procore.Folder;

namespace cde.util
{
	public class ProcorePathLoader
	{
		public LinkedList<Folder> PathToTargetFolder { get; private set; }
		public Folder TargetFolder { get; private set; }

		ProcoreFolderLoader currentLoader;

		public event Action<Folder> OnRefreshWithData;
		public event Action OnRefresh;
		public event Action OnSuccess;
		public event Action OnError;

		#region Life Cycle
		public ProcorePathLoader(Folder targetFolder)
		{
			PathToTargetFolder = new LinkedList<Folder>();
			TargetFolder = targetFolder;
		}

		public void StartLoading()
		{
			Clear();
			// A target with no parent finishes at once with an empty path.
			if (!TargetFolder.parent_id.HasValue)
			{
				OnSuccess?.Invoke();
				return;
			}
			LoadParentFolderInfo(TargetFolder);
		}
		#endregion

		void LoadParentFolderInfo(Folder folder)
		{
			currentLoader = new ProcoreFolderLoader(folder.parent_id);
			currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
			currentLoader.OnError += HandleParentFolderInfoLoadError;
			currentLoader.Load();
		}

		void HandleParentFolderInfoLoaded(Folder parentFolder, bool isOffline)
		{
			// Prepending leaves the list ordered from the top ancestor down to the target's direct
			// parent. The target itself is not included.
			PathToTargetFolder.AddFirst(parentFolder);
			OnRefresh?.Invoke();
			OnRefreshWithData?.Invoke(parentFolder);
			if (!parentFolder.parent_id.HasValue)
			{
				OnSuccess?.Invoke();
				currentLoader = null;
				return;
			}
			LoadParentFolderInfo(parentFolder);
		}

		void HandleParentFolderInfoLoadError(ResultInfo result)
		{
			OnError?.Invoke();
			currentLoader = null;
		}
		#region ClearUp

		public void Clear()
		{
			if (currentLoader != null)
			{
				// Detaching the handlers before Dispose keeps a late reply from the abandoned
				// request from adding to the cleared path.
				currentLoader.OnSuccess -= HandleParentFolderInfoLoaded;
				currentLoader.OnError -= HandleParentFolderInfoLoadError;
				currentLoader.Dispose();
				currentLoader = null;
			}
			PathToTargetFolder.Clear();
		}
		#endregion
	}
}
