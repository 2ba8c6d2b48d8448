/*
 * Opens every sheet in turn with a forced reload, waits up to 2.5 seconds for each load callback
 * or for the broken-sheet warning, and records the sheets that never finish. The test needs at
 * least one broken sheet. It then checks that the history stack holds exactly one entry per sheet
 * that loaded, which is why the history is cleared before the loop.
 */
using System.Collections;
using aux;
using UnityEngine;

public class TestOpenAllSheetsView : TestBase
{
	protected override IEnumerator InnerRun()
	{
		yield return null;

		{
		    using (SheetsHelper.GetSheetsPooled(out var sheets))
		    {
			    var brokenSheets = new System.Collections.Generic.List<ralveto.Project.Sheet>();
			    var testSheet = aux.LSingleton<SheetFullscreenLogic>.Instance as ISheetLogicTest;
			    testSheet.ClearHistory();
			    foreach (var sheet in sheets)
			    {
				    var sheetOpened = false;
				    Debug.Log("open sheet " + ralveto.DocumentExtensions.GetFullName(sheet));
				    var so = new SheetOpenData(sheet.UUID) {
					    forceReload = true,
					    whenSheetLoadedArg = () => { sheetOpened = true; }
				    };
				    aux.LSingleton<SheetFullscreenLogic>.Instance.Open(so);

				    // Per-sheet timeout counted down with frame deltas; the loop also stops early
				    // once the documents gallery shows the warning message box.
				    var timeLeft = 2.5f;
				    while (!sheetOpened)
				    {
					    if (TestOpenBrokenSheet.InDocumentsModeWithWarningMessage || timeLeft <= 0)
					    {
						    break;
					    }
					    timeLeft -= Time.deltaTime;
					    yield return null;
				    }

				    if (!sheetOpened)
				    {
					    brokenSheets.Add(sheet);
					    Debug.LogError("sheet load failed: " + ralveto.DocumentExtensions.GetFullName(sheet));
					    yield return null;
				    }
				    else
				    {
					    Debug.Log("sheet opened" + ralveto.DocumentExtensions.GetFullName(sheet));
					    yield return null;
				    }
			    }

			    if (brokenSheets.Count == 0)
			    {
				    Debug.LogError("need broken sheets for the test");
				    CallFinish(TestResult.FAIL);
				    yield break;
			    }

			    var count = testSheet.GetHistoryStackCount();
			    Debug.LogError("history stack " + count + " vs " + sheets.Count + " - " + brokenSheets.Count);
			    // E.g. 10 sheets with 2 broken must leave 8 history entries.
			    if (count != sheets.Count - brokenSheets.Count)
			    {
				    CallFinish(TestResult.FAIL);
				    yield break;
			    }

			    Debug.Log("history stack match");
		    }
		}
	}
}
