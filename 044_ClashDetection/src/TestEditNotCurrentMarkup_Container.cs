/*
 * Builds the edit-markup test for the first sheet that has at least two 2D issues, passing on the
 * serialized snapshot, and returns null when no sheet qualifies.
 */
using aux;
using UnityEngine;

public class TestEditNotCurrentMarkup_Container : TestMonoContainer
{
	[SerializeField]
	Texture2D testSnapshot;
	
	protected override ITest CreateTest()
	{
		using (SheetsHelper.GetSheetsPooled(out var sheets))
		{
		    foreach (var sheet in sheets)
		    {
			    var issues = TestHelper.Get2dIssues(sheet);
			    if (issues.Count >= 2)
			    {
				    return new TestEditNotCurrentMarkup(sheet.UUID, testSnapshot);
			    }
		    }
		}

		return null;
	}
}
