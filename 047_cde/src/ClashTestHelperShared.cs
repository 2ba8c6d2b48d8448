/*
 * Sorts clash tests into a category by their rule's test type. The test overload reads the type
 * from the test's revision and casts it to TestTypeEnum. The extension method then maps each known
 * type to OldType or RequiredObject.
 */
using Evvirel.Clashes;
using ClashesAPI = Evvirel.Clashes.ClashesAPI;

public static class ClashTestHelperShared
{
	public static ClashesAPI.TestTypeCategoryEnum GetCategory(ClashesAPI.IClashesTest clashTest)
	{
		// A null test or revision gives Unknown before Customization is read. A null further down
		// that chain is not caught.
		if (clashTest?.Revision == null)
			return ClashesAPI.TestTypeCategoryEnum.Unknown;
		else
			return ((TestTypeEnum)clashTest.Revision.Customization.Rule.TestType).GetCategory();
	}

	public static ClashesAPI.TestTypeCategoryEnum GetCategory(this TestTypeEnum type)
	{
		switch (type)
		{
			case TestTypeEnum.Hard:
			case TestTypeEnum.Clearance:
			case TestTypeEnum.TT_Tolerance:
			case TestTypeEnum.ClearanceSplit:
			case TestTypeEnum.ToleranceSplit:
			case TestTypeEnum.DirectAbove:
			case TestTypeEnum.DirectBelow:
			case TestTypeEnum.Inside:
			case TestTypeEnum.FindDublicates:
				return ClashesAPI.TestTypeCategoryEnum.OldType;

			case TestTypeEnum.RequiredObjectProximity:
			case TestTypeEnum.RequiredObjectProximityVH:
			case TestTypeEnum.RequiredObjectProximityAbove:
			case TestTypeEnum.RequiredObjectProximityBelow:
			case TestTypeEnum.RequiredObjectProximityInside:
			case TestTypeEnum.RequiredObjectDistOrProx:
			case TestTypeEnum.RequiredObjectProximityIgnZ:
			case TestTypeEnum.RequiredObjectProximitySplit:
				return ClashesAPI.TestTypeCategoryEnum.RequiredObject;

			// Any type not listed here, including ones added later, is Unknown.
			default:
				return ClashesAPI.TestTypeCategoryEnum.Unknown;
		}
	}
}
