/*
 * Runs the sheet-open test on a serialized UUID. Setting setCurrentOrRandomSheetUUID in the
 * inspector during play fills that UUID from the sheet open in fullscreen, or else from a random
 * sheet.
 */
using System.Linq;
using aux;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;

public class TestOpenSheetView_Container : TestMonoContainer
{
	[SerializeField]
	string sheetUUID;
	
	[SerializeField]
	bool setCurrentOrRandomSheetUUID;
    
	protected override void Update()
	{
		base.Update();
		if (setCurrentOrRandomSheetUUID)
		{
			// The flag works as a one-shot button and is cleared before the lookup; outside play
			// mode the lookup does nothing.
			setCurrentOrRandomSheetUUID = false;
			GetAnyUUID();
		}
	}

	protected override ITest CreateTest()
	{
		return new TestOpenSheetView(sheetUUID);
	}

	private void GetAnyUUID()
	{
		if(!Application.isPlaying)
			return;
		var currentSheetDocument = LSingleton<SheetFullscreenLogic>.Instance.SheetDocument;
		if (currentSheetDocument is not null)
		{
			sheetUUID = currentSheetDocument.UUID;
		}
		else
		{
			using (SheetsHelper.GetSheetsPooled(out  var sheets))
			{
			    if (sheets.Any())
				{
					sheetUUID = sheets[Random.Range(0, sheets.Count)].UUID;
				}
			}
		}
	}
}
