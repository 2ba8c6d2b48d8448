/*
 * Force-opens a sheet expected to be broken and fails unless, one second later, the documents
 * gallery is visible with the message box as the current screen.
 */
using System.Collections;
using aux;
using documents.v2;
using UnityEngine;

public class TestOpenBrokenSheet : TestBase
{
	string sheetUUID;
	public TestOpenBrokenSheet(string sheetUUID)
	{
		this.sheetUUID = sheetUUID;
	}

	protected override IEnumerator InnerRun()
	{
		var so = new SheetOpenData(sheetUUID){forceReload = true};
		LSingleton<SheetFullscreenLogic>.Instance.Open(so);

		yield return new WaitForSeconds(1);
		if (!InDocumentsModeWithWarningMessage)
		{
			CallFinish(TestResult.FAIL);
		}
	}
	
	void OnLoadFinished()
	{
		CallFinish(TestResult.FAIL);
	}

	/// <summary>
	/// Also used by the all-sheets test to stop waiting on a sheet that failed to load.
	/// </summary>
	public static bool InDocumentsModeWithWarningMessage => 
		Singleton<DocumentsGallery2>.Instance.IsVisible && 
		Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MEASSAGE_BOX;
}
