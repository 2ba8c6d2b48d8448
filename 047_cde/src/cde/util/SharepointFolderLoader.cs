/*
 * Requests one SharePoint folder by its string id and passes the reply to the inherited completion
 * handler.
 */
using amazon.lib;
using System;
using static amazon.lib.CDE.SharePoint;

namespace cde.util
{
	public class SharepointFolderLoader : FolderLoader<String, SPFolder>
	{
		public SharepointFolderLoader(String targetId) : base(targetId) { }

		public override void Load()
		{
			SharepointHelper.RequestFolder(targetId, HandleLoadFinished, true);
		}
	}
}
