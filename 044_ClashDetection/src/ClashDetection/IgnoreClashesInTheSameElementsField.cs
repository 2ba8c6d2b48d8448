/*
 * Maps the rule's IsCollideInFirstObject flag, inverted, onto a toggle that is shown for every
 * test type.
 */
using System;
using Evvirel.Clashes;

namespace ClashDetection
{
    [Serializable]
    public class IgnoreClashesInTheSameElementsField : ToggleField
    {
        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            // A true toggle means the flag is false, and ApplyDataToClashTest negates it back.
            Value = !rule.IsCollideInFirstObject;
        }
        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            rule.IsCollideInFirstObject = !Value;
        }
        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            return true;
        }
    }
}
