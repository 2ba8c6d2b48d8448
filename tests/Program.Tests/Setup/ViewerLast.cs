// The viewer's tests run after every other collection: the viewer started in this process (StartedViewer) sets the
// core's process-wide state as its own app (its web region, its connection check), which the other apps' tests,
// each an app of its own in its own process in use, would otherwise find.
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Program.Tests.ViewerLast", "Program.Tests")]

namespace Program.Tests
{
    public class ViewerLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName == "Viewer" ? 1 : 0).ToList();
    }
}
