/*
 * Adapts an IProgressPresenter onto a ProgressViewModel, forwarding the message and the progress
 * value; the operation name is only stored.
 */
using System;
using vim.AppOp;

namespace Scheduler.Gui.ProgressBar;

internal class ProgressPresenter : IProgressPresenter
{
    private readonly ViewModels.ProgressViewModel _progressVm;

    internal ProgressPresenter(ViewModels.ProgressViewModel progressVm)
    {
        _progressVm = progressVm;
    }

    public void Dispose()
    {
        // Do nothing.
    }

    public string LocalizedInformation
    {
        get => _progressVm.Message;
        set => _progressVm.Message = value;
    }

    public float Progress
    {
        get => _progressVm.Value;
        // Converts a 0–1 fraction to a truncated percentage, e.g. 0.456 becomes 45.
        set => _progressVm.Value = (int)(value * 100);
    }

    public string LocalizedOperationName { get; set; }
}
