/*
 * Disposable progress presenter that adds a cancellation token and message display with
 * interruption parameters.
 */
using System;
using vim.AppOp;
using System.Threading;

public interface IInteractablePresenter : IProgressPresenter, IDisposable
{
    CancellationToken CancellationToken { get; }
    void ShowMessage(string message, @async.InterruptionViewParams parameters);
}
