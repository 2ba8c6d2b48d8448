/*
 * Creates the broken-sheet test from the UUID stored in the assigned TestSheetData asset.
 */
using aux;
using UnityEngine;

public class TestOpenBrokenSheet_Container : TestMonoContainer
{
	[SerializeField]
	TestSheetData data;

	protected override ITest CreateTest()
	{
		return new TestOpenBrokenSheet(data.brokenSheetUUID);
	}
}
