/*
 * Declares a disposable progress sink fed increments and step names, and an extension that asks
 * the user for a decision asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace prototype;

public interface IAppOpProgress : IDisposable
{
    void Inc(float inc);

    void SetStepName(string step);

    void Report();
}

public interface IAppOpProgressReportExt
{
    Task<UserDecisionEnum> RequestUserDesion(string message);
    Task<UserDecisionEnum> RequestUserDesion(string message, InterruptionViewParams viewParams);
    
    bool IsAbortable { get; }
}
