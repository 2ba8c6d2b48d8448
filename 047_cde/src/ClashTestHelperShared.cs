using Evvirel.Clashes;
using ClashesAPI = Evvirel.Clashes.ClashesAPI;

public static class ClashTestHelperShared
{
	public static ClashesAPI.TestTypeCategoryEnum GetCategory(ClashesAPI.IClashesTest clashTest)
	{
		// A missing test or revision falls back to Unknown instead of throwing; a missing
		// customization or rule below it still throws.
		if (clashTest?.Revision == null)
			return ClashesAPI.TestTypeCategoryEnum.Unknown;
		else
			return ((TestTypeEnum)clashTest.Revision.Customization.Rule.TestType).GetCategory();
	}

	public static ClashesAPI.TestTypeCategoryEnum GetCategory(this TestTypeEnum type)
	{
		// Test types not listed here, including ones added later, map to Unknown.
		switch (type)
		{
			case TestTypeEnum.AirIntersect:
			case TestTypeEnum.Clearance:
			case TestTypeEnum.ElementDuplication:
			case TestTypeEnum.GridPlacement:
			case TestTypeEnum.GridNamePlacement:
			case TestTypeEnum.LevelNamePlacement:
			case TestTypeEnum.LevelHeightPlacement:
			case TestTypeEnum.LeveLPlacement:
				return ClashesAPI.TestTypeCategoryEnum.OldType;

			case TestTypeEnum.RequiredDistance:
			case TestTypeEnum.RequiredObjectAir:
			case TestTypeEnum.RequiredObjectEmptiness:
			case TestTypeEnum.RequiredObjectHardness:
			case TestTypeEnum.RequiredObjectPlacement:
				return ClashesAPI.TestTypeCategoryEnum.RequiredObject;

			default:
				return ClashesAPI.TestTypeCategoryEnum.Unknown;
		}
	}
}
