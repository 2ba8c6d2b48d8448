/*
 * Wraps one Forge VersionInfo and its SheetAndRev pair behind IRevisionItem; the pair and its
 * projRev are returned as stored, and CdeFile.TryCreate builds the CDE file from the version.
 */
using static amazon.lib.Forge;
using static ForgeHelper;
using VersionInfo = amazon.lib.Forge.VersionInfo;
using ralveto.db;

namespace RevisionStory
{
	public class ForgeRevisionItem : IRevisionItem
	{
		VersionInfo fileVersion;
		private SheetAndRev sheetRev;

		public ForgeRevisionItem(VersionInfo fileVersion, SheetAndRev sheetRev)
		{
			this.fileVersion = fileVersion;
			this.sheetRev = sheetRev;
		}

		public SheetAndRev GetSheetRevision() => sheetRev;

		public ICdeFile? TryCreateCdeFile() => CdeFile.TryCreate(fileVersion);

		public ProjectRev? TryGetCorrespondingEvvirelRevision() => sheetRev.projRev;
	}
}
