using amazon.lib;
using System;

namespace cde.util
{
	public class SharepointFolderLoader : FolderLoader<String, SPFolder>
	{
		public SharepointFolderLoader(String targetId) : base(targetId) { }

		public override void Load()
		{
			// The folder is requested by id, so a loader built from a subfolder needs only its id.
			SharepointHelper.RequestFolder(targetId, HandleLoadFinished, true);
		}
	}
}
