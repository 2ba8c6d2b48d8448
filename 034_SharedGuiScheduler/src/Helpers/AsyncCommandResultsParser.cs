/*
 * Reports the outcome of an asynchronous command to the user through modal error dialogs, always
 * after switching to the UI thread. An exception takes priority and only its message is shown. A
 * collection of ResultInfo is filtered down to real failures, grouped by result code, and shown
 * either as one text or as a list of messages. Any other content is handed to the dialog
 * unchanged. The single-result overload wraps its argument in an array so that it takes the
 * collection path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using amazon.lib;
using PellaTia;
using SharedGui.Scheduler.Controls;
using SharedGui.CustomControls;
using vim.AppOp;
namespace SharedGui.Scheduler.Helpers;

public class AsyncCommandResultsParser
{
    public static async Task ParseAsync(string dialogTitle, Exception e, ResultInfo result)
    {
        await ParseAsync(dialogTitle, e, new[] { result }, false);
    }

    public static async Task ParseAsync(string dialogTitle, Exception e, object content, bool viewLogs = false, bool showWindowInTaskbar = false)
    {
        // Resumes on the UI synchronization context before any window is created, since every
        // branch below may open a modal dialog.
        await vim.AppOp.AsyncUtil.SynchronizationContextUI;
        
        if (e != null)
        {
            ModalDialog.ShowError(dialogTitle, e.Message, true, showWindowInTaskbar, cancelButtonVisibility: true);
            return;
        }
        
		if (content is ICollection<ResultInfo> results)
		{
			ShowError(dialogTitle, results, viewLogs);
			return;
		}
		
		ModalDialog.ShowError(dialogTitle, content, viewLogs, showWindowInTaskbar, cancelButtonVisibility: true);
    }
    
    /// <summary>
    /// Drops successes and user cancellations, groups what is left by res, and joins the info of
    /// each group's distinct results with newlines; two failures with code A and one with code B
    /// give two messages.
    /// </summary>
    static IEnumerable<string> ParseStandardErrorMessages(IEnumerable<ResultInfo> results)
    {
        return results.Where(r => !r.IsOk && !r.IsUserCancel)
                      .GroupBy(r => r.res)
                      .Select(g => string.Join("\n", g.Distinct().Select(r => r.info)));
    }
    
    static void ShowError(string dialogTitle, ICollection<ResultInfo> results, bool viewLogs)
    {
        // An empty collection also passes this check, so nothing is shown.
        if (results.All(r => r.IsOk || r.IsUserCancel))
        {
            return;
        }

        var errorMessages = ParseStandardErrorMessages(results).ToList();
        if (!errorMessages.Any())
        {
            return;
        }

        // A single message goes straight into the dialog, while several become Error-level
        // TaskMessages inside a MessageListControl.
        if (errorMessages.Count == 1)
        {
            ModalDialog.ShowError(dialogTitle, errorMessages.Single(), viewLogs, false, cancelButtonVisibility: true);
            return;
        }
        
        var taskMessages = errorMessages.Select(m => new TaskMessage(string.Empty, m, ralveto.MessageLevel.Error))
                                        .ToList();
        
        var messageList = new MessageListControl()
        {
            Messages = taskMessages,
        };
        ModalDialog.ShowError(dialogTitle, messageList, viewLogs, false, cancelButtonVisibility: true);
    }
}
