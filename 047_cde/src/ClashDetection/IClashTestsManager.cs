// Written from its callers: the clash tests manager as the project code reaches it (relinquish the tests this
// user holds when a project closes), and a clash test as that manager hands it out.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    public interface IClashTestData
    {
        IClashesTest Data { get; }
    }

    public interface IClashTestsManager
    {
        List<IClashTestData> GetAllTestsToRelinquish();
        void CallCDWindowToEnterClashTestMode();
        void ProjectClosedHandler();
        void RelinquishClashTests(List<ClashTestDataWrapper> clashTests, Action<ResultInfo[]> callback);
        Task RelinquishClashTests(List<IClashTestData> listOfSets, RefNullable<float> progress, CancellationToken token);
    }
}
