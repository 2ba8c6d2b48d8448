/*
 * Force-opens a sheet, reports OK from its loaded callback, and reports FAIL once five seconds
 * have passed.
 */
using System.Collections;
using aux;
using UnityEngine;

public class TestOpenSheetView : TestBase
{
	string sheetUUID;
	public TestOpenSheetView(string sheetUUID)
	{
		this.sheetUUID = sheetUUID;
	}

	protected override IEnumerator InnerRun()
	{
		var so = new SheetOpenData(sheetUUID){forceReload = true, whenSheetLoadedArg = OnLoadFinished, };
		LSingleton<SheetFullscreenLogic>.Instance.Open(so);

		yield return new WaitForSeconds(5);
		CallFinish(TestResult.FAIL);
	}
	
	void OnLoadFinished()
	{
		CallFinish(TestResult.OK);
	}
}
