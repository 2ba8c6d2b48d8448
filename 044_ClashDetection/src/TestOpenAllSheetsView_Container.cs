/*
 * Supplies a new all-sheets open test, which needs no configured data.
 */
using aux;
using UnityEngine;

public class TestOpenAllSheetsView_Container : TestMonoContainer
{
	protected override ITest CreateTest()
	{
		return new TestOpenAllSheetsView();
	}
}
