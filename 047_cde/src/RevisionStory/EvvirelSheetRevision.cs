/*
 * Models a revision taken from the project's own sheet history rather than from a CDE.
 * EvvirelSheetRevision builds its SheetRowData once, in the constructor, from the project
 * revision, the sheet and an optional CDE provider. When a caller needs the sheet document, it
 * hands out an EvvirelRevisionObj that pairs the same revision and sheet.
 */
using System.Linq;
using aux;
using services;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using RevisionStory;
using UnityEngine;

namespace RevisionStory
{
	/// <summary>
	/// Revision from evvirel server(sheet revision)
	/// </summary>
	public class EvvirelRevisionObj: IEvvirelSheetRevizion
	{
		private NN<ProjectRev> rev;
		private Sheet sheetDoc;

		public EvvirelRevisionObj(NN<ProjectRev> rev, Sheet sheetDoc)
		{
			this.rev = rev;
			this.sheetDoc = sheetDoc;
		}
		public  NN<ProjectRev> GetProjectRev() => rev;

		public Sheet GetSheetDocument() => sheetDoc;
	}

	public class EvvirelSheetRevision : IRevision
	{
		SheetRowData data;
		NN<ProjectRev> rev;
		Sheet sheetDoc;

		public EvvirelSheetRevision(Sheet sheetDoc, NN<ProjectRev> rev, ICde cdeProvider = null, Sheet sheetRevisionDoc = null)
		{
			this.rev = rev;
			this.sheetDoc = sheetDoc;
			Init(cdeProvider, sheetRevisionDoc);
		}
		
		/// <summary>
		/// Called only from the constructor, after rev and sheetDoc are set. dateTimeUtc is
		/// converted to UTC Kind because RowView.Refresh logs an error for any other Kind.
		/// </summary>
		private void Init(ICde cdeProvider = null, Sheet sheetRevisionDoc = null)
		{
			// versionNumber reads the description from sheetRevisionDoc when one is passed, and
			// from sheetDoc otherwise; IsRevit holds only when cad_creator equals 7, and a null
			// sheet yields false.
			data = new SheetRowData
			{
				guid = CdeHelper.GetRevisionID(rev.nn),
				versionLabel = SheetsHelper.GetRevisionUILabel(rev),
				isEvvirelRevizion = true,

				dateTimeUtc = rev.nn.created.ConvertUnspecifiedUtc_To_Utc(), 
				cdeLink = cdeProvider,
				author = AccountController.Instance.GetUserName(rev.nn.author),
				versionNumber = (sheetRevisionDoc ?? sheetDoc).GetDescription("Revision Number"),

                IsRevit = sheetDoc.sheet?.cad_creator == 7
            };
		}

		public bool IsEvvirelSheetRevizion => true;

		/// <summary>
		/// Get revisionSheet as EvvirelRevisionObj
		/// </summary>
		public virtual IEvvirelSheetRevizion GetEvvirelSheetRevizion() => new EvvirelRevisionObj(rev, sheetDoc);

		public SheetRowData GetData() => data;

		public NN<IRevisionItem> GetRevisionItem() => GeneralHelper.CreateNN<IRevisionItem>(new EvvirelSheetRevisionItem(sheetDoc, rev)).Value;

		void IRevision.SetSheetAndProjRevision(SheetAndRev sheetRev)
		{
			// Only logs; the sheet and revision stay as they were given to the constructor.
			Debug.LogError("SetSheetRevision not supported for EvvirelSheetRevision, is should be passed in constructor");
		}
	}
}
