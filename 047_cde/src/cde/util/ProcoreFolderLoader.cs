/*
 * Loads one Procore folder by its nullable id, given directly or taken from a folder, and passes
 * the reply to the inherited handler.
 */
using amazon.lib;
using Folder = amazon.lib.Procore.Folder;

namespace cde.util
{
	public class ProcoreFolderLoader : FolderLoader<long?, Folder>
	{
		public ProcoreFolderLoader(Folder targetFolder)
			: base(targetFolder.id) { }

		public ProcoreFolderLoader(long? targetId)
			: base(targetId) { }

		public override void Load()
		{
			ProcoreHelper.RequestFolder(targetId, HandleLoadFinished);
		}
	}
}
