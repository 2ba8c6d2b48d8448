/*
 * Asset holding sheet and issue UUIDs for tests; the broken-sheet container reads brokenSheetUUID.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/TestSheetData", order = 3)]

public class TestSheetData : ScriptableObject
{
	public string normalSheetUUID;
	public string issue2dOnNormalSheet;	
	public string issue2dOnNormalSheet2;
	
	public string brokenSheetUUID;
}
