/*
 * A mutable struct bundling an operation's kind, step, foreground flag, cancellation token,
 * progress reporter and id; assigning it copies these fields.
 */
using System.Threading;

namespace prototype;

public struct AppOpContext
{
    public AppOpEnum Operation;
    public bool Foreground;
    public AppOpStepEnum Step;
    public CancellationToken CancellationToken;
    public AppOpProgressReporter ProgressReporter;
    public string OperationId;
}
