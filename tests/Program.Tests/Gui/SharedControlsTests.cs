using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SharedGui.Commands.Async;
using SharedGui.Extensions;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>The async command's states that the views bind to (buttons disabled while running, results, cancel).</summary>
    public class SharedControlsTests
    {
        [Fact]
        public async Task AsyncCommandIsDisabledWhileRunningAndHandsOverTheResult()
        {
            var gate = new TaskCompletionSource<int>();
            var command = new AsyncCommand<int>((p, t) => gate.Task);
            NotifyTaskCompletion<int> completed = null;
            command.Completed += (_, e) => completed = e;

            Assert.True(command.CanExecute(null));
            var run = command.ExecuteAsync("x");
            Assert.False(command.CanExecute(null));
            Assert.True(command.Execution.IsNotCompleted);

            gate.SetResult(42);
            await run;

            Assert.True(command.CanExecute(null));
            Assert.True(command.Execution.IsSuccessfullyCompleted);
            Assert.Equal(42, command.Execution.Result);
            Assert.Same(command.Execution, completed);
        }

        [Fact]
        public async Task CancelledRunIsReportedAsCancelledAndTheCommandIsUsableAgain()
        {
            var command = new AsyncCommand<string, int>((p, t) => Task.FromCanceled<int>(new CancellationToken(true)));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => command.ExecuteAsync("a"));

            Assert.True(command.Execution.IsCanceled);
            Assert.False(command.Execution.IsFaulted);
            Assert.Equal(0, command.Execution.Result);
            Assert.True(command.CanExecute("a"));
        }

        [Fact]
        public async Task FaultedRunKeepsTheErrorMessageForTheView()
        {
            var command = new AsyncCommand<int>((p, t) => Task.FromException<int>(new InvalidOperationException("no service")));

            await Assert.ThrowsAsync<InvalidOperationException>(() => command.ExecuteAsync(null));

            Assert.True(command.Execution.IsFaulted);
            Assert.Equal("no service", command.Execution.ErrorMessage);
        }

        [Fact]
        public async Task WorkThatFailsBeforeTheLoaderShowsStillFailsForTheCaller()
        {
            var work = Task.FromException(new InvalidOperationException("no service"));

            await Assert.ThrowsAsync<InvalidOperationException>(() => work.RunWithLoader("Loading"));
        }

        [Fact]
        public async Task ViewIsToldWhenARunStartsAndEndsAndOnlyOfItsOutcome()
        {
            var gate = new TaskCompletionSource<int>();
            var command = new AsyncCommand<int>((p, t) => gate.Task);
            var canExecuteChanges = 0;
            command.CanExecuteChanged += (_, _) => canExecuteChanges++;

            var run = command.ExecuteAsync(null);
            var told = new List<string>();
            command.Execution.PropertyChanged += (_, e) => told.Add(e.PropertyName);
            Assert.Equal(1, canExecuteChanges);

            gate.SetCanceled();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

            Assert.Equal(2, canExecuteChanges);
            Assert.True(command.CanExecute(null));
            Assert.Contains(nameof(NotifyTaskCompletion<int>.IsNotCompleted), told);
            Assert.Contains(nameof(NotifyTaskCompletion<int>.IsCanceled), told);
            Assert.DoesNotContain(nameof(NotifyTaskCompletion<int>.Result), told);
            Assert.DoesNotContain(nameof(NotifyTaskCompletion<int>.ErrorMessage), told);
        }

        [Fact]
        public void CancelCommandCancelsOnlyARunningCommand()
        {
            var cancel = new AsyncCancelCommand();
            Assert.False(cancel.CanExecute(null));

            cancel.NotifyCommandStarting();
            var token = cancel.Token;
            Assert.True(cancel.CanExecute(null));
            cancel.Execute(null);
            Assert.True(token.IsCancellationRequested);
            Assert.False(cancel.CanExecute(null));

            cancel.NotifyCommandFinished();
            cancel.NotifyCommandStarting();
            Assert.False(cancel.Token.IsCancellationRequested);
        }
    }
}
