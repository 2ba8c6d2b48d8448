/*
 * Builds the chain of SharePoint ancestors above a target folder, requesting each parent by
 * ParentFolderId through SharepointFolderLoader. Loaded parents are prepended to
 * PathToTargetFolder and announced until one counts as a root, and then OnSuccess fires. A failed
 * request fires OnError and ends the walk.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using static amazon.lib.CDE.SharePoint;

namespace cde.util
{
	public class SharepointPathLoader
	{
		public LinkedList<SPFolder> PathToTargetFolder { get; private set; }
		public SPFolder TargetFolder { get; private set; }

		SharepointFolderLoader currentLoader;

		public event Action<SPFolder> OnRefreshWithData;
		public event Action OnRefresh;
		public event Action OnSuccess;
		public event Action OnError;

		#region Life Cycle

		public SharepointPathLoader(SPFolder targetFolder)
		{
			PathToTargetFolder = new LinkedList<SPFolder>();
			TargetFolder = targetFolder;
		}

		public void StartLoading()
		{
			Clear();
			// A target that is already a root finishes at once with an empty path.
			if (CheckIsRootFolder(TargetFolder))
			{
				OnSuccess?.Invoke();
				return;
			}
			LoadParentFolderInfo(TargetFolder);
		}
		#endregion

		void LoadParentFolderInfo(SPFolder folder)
		{
			currentLoader = new SharepointFolderLoader(folder.ParentFolderId);
			currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
			currentLoader.OnError += HandleParentFolderInfoLoadError;
			currentLoader.Load();
		}

		void HandleParentFolderInfoLoaded(SPFolder parentFolder, bool isOffline)
		{
			PathToTargetFolder.AddFirst(parentFolder);
			OnRefresh?.Invoke();
			OnRefreshWithData?.Invoke(parentFolder);
            if (CheckIsRootFolder(parentFolder))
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

		bool CheckIsRootFolder(SPFolder folder)
		{
			// When IsRoot is null or false, the check falls through to the parent id test. Only a
			// null id ends the walk, not an empty one.
			return (folder.IsRoot.HasValue && folder.IsRoot.Value) ||
					folder.ParentFolderId == null;
		}
		#region Cleanup

		public void Clear()
		{
			if (currentLoader != null)
			{
				// The handlers are detached before disposing, so an abandoned request cannot add
				// to the path that is cleared below.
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
