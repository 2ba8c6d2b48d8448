/*
 * Wraps a SharePoint file version, its file name and its SheetAndRev pair behind IRevisionItem;
 * the pair and its projRev are returned as stored.
 */
using static SharepointHelper;
using ralveto.db;

namespace RevisionStory
{
	public class SharepointRevisionItem : IRevisionItem
	{
		string filename; 
		VersionDataForLoadFile data;
		private SheetAndRev sheetRev;

		public SharepointRevisionItem(string filename, VersionDataForLoadFile data, SheetAndRev sheetRev)
		{
			this.filename = filename;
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
			// Unlike the other items, the file is built from the file name plus the fileId and
			// versionsId fields rather than from the whole version object.
			return CdeFile.TryCreate(filename, data.fileId, data.versionsId);
		}
	}
}
