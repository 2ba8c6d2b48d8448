using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;
using Xunit;

namespace Program.Tests.Core
{
    /// <summary>Operations go through an AppOpQueue slot, report progress through a
    /// ProgressMiddleBase reporter, complete, and a cancelled wait gives up its place.</summary>
    public class WorkQueueTests
    {
        // The GUI side the program plugs in: it copies the reported state to its presenter.
        sealed class Presenter : IProgressPresenter
        {
            public string LocalizedOperationName { get; set; }
            public float Progress { get; set; }
            public string LocalizedInformation { get; set; }
            public void Dispose() { }
        }

        sealed class Middle : ProgressMiddleBase
        {
            public Middle(IProgressPresenter p) : base(p, useSwitchContext: false) { }
            protected override void GuiProgressReport(IProgressPresenter progressGui, State report)
            {
                progressGui.Progress = report.progress;
                progressGui.LocalizedOperationName = report.operationName;
            }
        }

        [Fact]
        public async Task QueuedOperationRunsReportsProgressAndCompletes()
        {
            var queue = new AppOpQueue("test");
            var slot = await queue.StartAsync(CancellationToken.None, new Context("export"));
            Assert.NotNull(slot);
            Assert.Equal(1, queue.Executing);

            var presenter = new Presenter();
            using (var middle = new Middle(presenter))
            {
                var reporter = middle.CreateReporter();
                reporter.Report(new ProgressReporterCmd().SetProgress(0.5f));
                Assert.Equal(0.5f, presenter.Progress, 3);
                reporter.Report(new ProgressReporterCmd().OperationName("Export"));
                Assert.Equal("Export", presenter.LocalizedOperationName);
            }

            slot.Dispose();
            Assert.Equal(0, queue.Executing);
            Assert.Equal(1, queue.AllExecuted);
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public async Task CancellingAWaitingOperationStopsIt()
        {
            var queue = new AppOpQueue("test");
            var first = await queue.StartAsync(CancellationToken.None, new Context("first"));
            var cts = new CancellationTokenSource();
            var second = queue.StartAsync(cts.Token, new Context("second"));
            Assert.False(second.IsCompleted);

            cts.Cancel();
            Assert.Null(await second);

            first.Dispose();
            Assert.Equal(0, queue.Count);
            Assert.Equal(1, queue.AllExecuted);
        }

        [Fact]
        public async Task SecondOperationStartsWhenTheFirstEnds()
        {
            var queue = new AppOpQueue("test");
            var first = await queue.StartAsync(CancellationToken.None, new Context("first"));
            var second = queue.StartAsync(CancellationToken.None, new Context("second"));
            Assert.False(second.IsCompleted);
            first.Dispose();
            var slot = await second;
            Assert.NotNull(slot);
            slot.Dispose();
            Assert.Equal(2, queue.AllExecuted);
        }
    }
}
