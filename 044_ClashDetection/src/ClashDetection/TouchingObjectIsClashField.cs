/*
 * Binds the rule's TouchIsClash flag to a toggle that is shown only for the Clearance test type.
 */
using System;
using Evvirel.Clashes;

namespace ClashDetection
{
    [Serializable]
    public class TouchingObjectIsClashField : ToggleField
    {
        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            Value = rule.TouchIsClash;
        }
        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            rule.TouchIsClash = Value;
        }
        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            // Any other type, including ClearanceSplit, hides the toggle.
            return type == TestTypeEnum.Clearance;
        }
    }
}
