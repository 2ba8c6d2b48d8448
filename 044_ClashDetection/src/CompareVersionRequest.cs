/*
 * Looks up the sheet's state before a given UTC time and reports it exactly once through OnDone,
 * with null when nothing is found. LoadOnce first picks a project revision from the sheet's
 * database revisions. If the sheet at that revision has no CDE link, it reports at once. If it has
 * a link, it loads the CDE revision history and reports from RevHolder_OnChanged once loading
 * finishes. In that case OnDone fires later, not during LoadOnce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;

public class CompareVersionRequest
{
	/// <summary>
	/// Makes LoadOnce one-shot. A second call only logs an error and never raises OnDone.
	/// </summary>
	private bool loadCalled;

	private NN<ralveto.Project.Sheet> sheet;

	private DateTime dateUTC;

	public event Action<SheetRevision> OnDone;

	public CompareVersionRequest(NN<ralveto.Project.Sheet> sheet, DateTime dateUTC)
	{
		this.sheet = sheet;
		this.dateUTC = dateUTC;
	}

	public void LoadOnce()
	{
		if (loadCalled)
		{
			Debug.LogError("Exception: CompareVersionRequest LoadOnce");
			return;
		}
		loadCalled = true;
		// This stays true unless a result was sent or an asynchronous load began. The check at the
		// end then reports null for three cases: no earlier project revision, a CDE link whose
		// type or holder could not be created, and no match at all.
		bool flag = true;
		NN<ralveto.db.ProjectRev>? nN = GeneralHelper.CreateNN(GetDBRevisionByDate(sheet, dateUTC));
		if (nN.HasValue)
		{
			NN<ralveto.db.ProjectRev> projRevision = nN.Value;
			ralveto.Project.CDELink cdeLink = SheetsHelper.GetCdeLink(((ralveto.Project.Document)sheet.nn).SelectRevision(projRevision.nn) as ralveto.Project.Sheet);
			if (cdeLink != null)
			{
				RevisionStory.IRevisionsHolder revHolder = CdeHelper.GetCdeType(cdeLink)?.TryCreateRevisionsHolder(cdeLink.FileId);
				if (revHolder != null)
				{
					// The lambda captures revHolder and projRevision so the handler still has both
					// when the holder reports later.
					revHolder.OnChanged += delegate(bool finished)
					{
						RevHolder_OnChanged(finished, revHolder, projRevision);
					};
					revHolder.LoadOnce();
					flag = false;
				}
			}
			else
			{
				// With no CDE link, the result is built at once and carries no CDE revision.
				SheetRevision obj = new SheetRevision(sheet, projRevision, null);
				this.OnDone?.Invoke(obj);
				flag = false;
			}
		}
		if (flag)
		{
			this.OnDone?.Invoke(null);
		}
	}

	private void RevHolder_OnChanged(bool finish, RevisionStory.IRevisionsHolder revHolder, NN<ralveto.db.ProjectRev> projRevision)
	{
		if (finish)
		{
			// Only a finished notification is acted on. The first CDE revision in the holder's
			// order that is earlier than the time wins.
			RevisionStory.IRevision cdeRevisionByDate = GetCdeRevisionByDate(Enumerable.ToList(revHolder.GetRevisions()), dateUTC);
			if (cdeRevisionByDate != null)
			{
				cdeRevisionByDate.SetSheetAndProjRevision(new SheetAndRev(sheet.nn, projRevision.nn));
				ISheetCdeRevision sheetCdeRevision = CdeHelper.TryCreateSheetCdeRevision(cdeRevisionByDate.GetRevisionItem().nn.TryCreateCdeFile());
				SheetRevision obj = new SheetRevision(sheet, projRevision, sheetCdeRevision);
				this.OnDone?.Invoke(obj);
			}
			else
			{
				this.OnDone?.Invoke(null);
			}
		}
	}

	private static RevisionStory.IRevision GetCdeRevisionByDate(List<RevisionStory.IRevision> revisions, DateTime issueCreatedDateUTC)
	{
		for (int i = 0; i < revisions.Count; i++)
		{
			RevisionStory.IRevision iRevision = revisions[i];
			// The comparison is strict, so a revision stamped exactly at the requested time does
			// not qualify.
			if (iRevision.GetData().dateTimeUtc < issueCreatedDateUTC)
			{
				return iRevision;
			}
		}
		return null;
	}

	private static ralveto.db.ProjectRev GetDBRevisionByDate(NN<ralveto.Project.Sheet> sheet, DateTime issueCreatedDateUTC)
	{
		List<ralveto.db.ProjectRev> list = ((ralveto.Project.Document)sheet.nn).Revisions();
		if (list.Count > 0)
		{
			// The order from SheetsHelper.RevisionsCompare decides which qualifying revision is
			// returned, because the loop stops at the first match.
			list.Sort(SheetsHelper.RevisionsCompare);
			for (int i = 0; i < list.Count; i++)
			{
				NN<ralveto.db.ProjectRev>? nN = GeneralHelper.CreateNN(list[i]);
				if (!nN.HasValue)
				{
					continue;
				}
				NN<ralveto.db.ProjectRev> value = nN.Value;
				// A non-cloud revision is dated now. For a time in the past, such as an issue
				// created yesterday, it never qualifies.
				DateTime dateTime = ((!SheetsHelper.IsCloudRevision(value.nn)) ? DateTime.UtcNow : value.nn.created.ConvertUnspecifiedUtc_To_Utc());
				if (dateTime < issueCreatedDateUTC)
				{
					return value.nn;
				}
			}
		}
		return null;
	}
}
