/*
 * Binds the rule's CheckInside flag to a toggle, reading it in on refresh and writing it back on
 * apply.
 */
using System;
using Evvirel.Clashes;

namespace ClashDetection
{
    [Serializable]
    public class CheckInsideField : ToggleField
    {
        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            Value = rule.CheckInside;
        }
        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            rule.CheckInside = Value;
        }
        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            switch (type)
            {
                // Only these three test types show the toggle; every other type hides it.
                case TestTypeEnum.DirectAbove:
                case TestTypeEnum.DirectBelow:
                case TestTypeEnum.RequiredObjectProximityAbove:
                    return true;
                default:
                    return false;
            }
        }
    }
}
