/*
 * A static flag, set from outside, telling code whether it runs under unit tests; it is false
 * unless set.
 */
using UnityEditor;

namespace TestHelpers
{
    /// <summary>
    /// https://docs.unity3d.com/Packages/com.unity.test-framework.performance@2.6/manual/GettingStartedES3.html#test-example_17
    /// </summary>
    [InitializeOnLoad]
    public static class UnitTestDetector
    {
        static UnitTestDetector()
        {
        }

        public static bool IsInUnitTest { get; set; }
    }
}
