/*
 * Wraps one Procore FileVersion and its SheetAndRev pair behind IRevisionItem; the pair and its
 * projRev are returned as stored, and the CDE file is built from the version.
 */
using static amazon.lib.Procore;
using static ProcoreHelper;
using FileVersion = amazon.lib.Procore.FileVersion;
using ralveto.db;

namespace RevisionStory
{
	public class ProcoreRevisionItem: IRevisionItem
	{
		FileVersion fileVersion;
		private SheetAndRev sheetRev;

		public ProcoreRevisionItem(FileVersion fileVersion, SheetAndRev sheetRev)
		{
			this.fileVersion = fileVersion;
			this.sheetRev = sheetRev;
		}

		public SheetAndRev GetSheetRevision() => sheetRev;

		ProjectRev? IRevisionItem.TryGetCorrespondingEvvirelRevision() => sheetRev.projRev;

		/// <summary>
		/// The explicit interface member forwards to the private method, which is typed as CdeFile.
		/// </summary>
		ICdeFile IRevisionItem.TryCreateCdeFile()
		{
			return TryCreateCdeFile();
		}
		private CdeFile TryCreateCdeFile()
		{
			return CdeFile.TryCreate(this.fileVersion);
		}
	}
}
