/*
 * Coroutine test that opens a sheet in issue-tracker mode, switches to 2D markup filtering and
 * edits the markups of an issue that is not the current one. It does this first in plain 2D mode,
 * then again after a click on a second issue opens the issue tracker. Each edit either drops the
 * last markup or adds a random arrow, and the test fails unless the visible markup count moves by
 * exactly that amount.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using issue;
using issue.filter;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class TestEditNotCurrentMarkup : TestBase
{
	string sheetUUID;
	Texture2D testSnapshot;

	public TestEditNotCurrentMarkup(string sheetUUID, Texture2D testSnapshot)
	{
		this.sheetUUID = sheetUUID;
		this.testSnapshot = testSnapshot;
	}

	protected override IEnumerator InnerRun()
	{
		yield return OpenSheetWithTimer(sheetUUID, null, Vector2.zero, SheetOpenData.Mode.ISSUE_TRACKER);
		yield return ShowAllIssuessAndWaitToApply();

		settings.Pyre2dMode.Value = MarkupsFilterMode._2d;

		// Switching to 2D filtering is expected to leave the issue tracker hidden.
		if (issueTracker.Visible)
		{
			CallFinish(TestResult.FAIL);
		}
		
		yield return null;

		var currSheetMarkups = sheetLogicTest.GetCurrentMarkupsOnSheet();
		// The sheet must show only opaque markups, and at least two of them, because the first two
		// provide the issues to edit and to click.
		if (currSheetMarkups is null || !currSheetMarkups.IsVisible || 
		    currSheetMarkups.transparentMarkups.Count > 0)
		{
			CallFinish(TestResult.FAIL);
		}
		if (currSheetMarkups.opaqueMarkups.Count < 2)
		{
			CallFinish(TestResult.FAIL);
		}

		var issue1 = currSheetMarkups.opaqueMarkups[0].marker;
		var issue2 = currSheetMarkups.opaqueMarkups[1].marker;
		yield return null;

		Debug.Log("test change issue in normal 2d mode");
		yield return TestChangeIssueMarkup(issue1);

		// Clicking the second issue should open the issue tracker in 2D mode while the sheet stays
		// visible, so issue1 is then edited while it is not the current issue.
		sheetLogicTest.SimulateMarkupClick(issue2);
		settings.ShowOtherMarkupsInIT.Value = true;
		yield return null;
		if (!issueTracker.Visible || !sheetLogic.IsVisible || IssueTrackerScreen.issueModes.current != eToggleIssueMode._2D)
		{
			CallFinish(TestResult.FAIL);
		}
		Debug.Log("test change issue in issue traker 2d mode");
		yield return TestChangeIssueMarkup(issue1);
	}

	IEnumerator ShowAllIssuessAndWaitToApply()
	{
		LSingleton<IssueFilteringHost>.Instance.ResetToALLIssues();
		
		// Three frames are given for the filter reset to take effect before markups are read.
		yield return null;
		yield return null;
		yield return null;
	}

	IEnumerator TestChangeIssueMarkup(MarkerComponent issue)
	{
		var markupsCount = sheetViewTest.GetVisibleMarkupsCount;

		var newMarkups = new List<Markup>(issue.data.Markups);
		int diff = 0;

		// More than two markups: drop the last one and expect the count to fall by 1 (e.g. 3
		// become 2, diff -1); two or fewer: add an arrow and expect it to rise by 1.
		if (newMarkups.Count > 2)
		{
			Debug.Log("remove one markup");
			newMarkups.RemoveAt(newMarkups.Count - 1);
			diff = -1;
		}
		else
		{
			Debug.Log("add one markup");
			newMarkups.Add(CreateArrowMarkup());
			diff = 1;
		}
		MarkersHelperShared.SendMarkup(issue.data, newMarkups, null, 
		    new SnapshotAndPreview(testSnapshot, false));
		api.Change(issue.data);
		yield return null;

		if (sheetViewTest.GetVisibleMarkupsCount - markupsCount != diff)
		{
			CallFinish(TestResult.FAIL);
		}
	}

	private Markup CreateArrowMarkup()
	{
		// Random anchor in the unit square, with the arrow handle 0.1 above it.
		var x = UnityEngine.Random.Range(0, 1f);
		var y = UnityEngine.Random.Range(0, 1f);
		var anchor = aux.TypeHelperShared.ToMrkrV2(new Vector2(x, y));
		var handle = aux.TypeHelperShared.ToMrkrV2(new Vector2(x, y + 0.1f));

		var arrow = new MarkupArrow(anchor, handle, 1, 0, 3);
		var stroke = new MarkupStroke(1, 0.002f, 1);
		MarkupFill fill = null;
		MarkupRect rect = null;
		MarkupText text = null;
		List<vim.Marker.Vector2> points = null;
		
		return new Markup(MarkupType.Arrow, rect, fill, stroke, text, arrow, points);
	}
}
