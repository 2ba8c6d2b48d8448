/*
 * Wraps one version's VersionDataForLoadFile and its SheetAndRev pair behind IRevisionItem; the
 * interface members return that pair and its projRev, and file creation passes the stored version
 * data to CdeFile.TryCreate.
 */
using static BoxHelper;
using ralveto.db;
using static ralveto.Project;

namespace RevisionStory
{
	public class BoxRevisionItem: IRevisionItem
	{
		VersionDataForLoadFile data;
		private SheetAndRev sheetRev;

		public BoxRevisionItem(VersionDataForLoadFile data, SheetAndRev sheetRev)
		{
			this.data = data;
			this.sheetRev = sheetRev;
		}
		ProjectRev? IRevisionItem.TryGetCorrespondingEvvirelRevision() => sheetRev.projRev;

		SheetAndRev IRevisionItem.GetSheetRevision() => sheetRev;

		ICdeFile IRevisionItem.TryCreateCdeFile()
		{
			return TryCreateCdeFile();
		}
		private CdeFile TryCreateCdeFile()
		{
			return CdeFile.TryCreate(this.data);
		}
	}
}
