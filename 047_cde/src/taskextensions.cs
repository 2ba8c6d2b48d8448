/*
 * Attaches a continuation that logs a faulted task's exception to the Unity console. The returned
 * continuation completes normally, so awaiting it does not rethrow.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public static class TaskExtensions
{
    private static readonly Action<Task> finishedTaskHandler = HandleFinishedTask;
    
    public static Task HandleExceptions(this Task task)
    {
        
        return task.ContinueWith(finishedTaskHandler);
    }

    private static void HandleFinishedTask(Task task)
    {
        if (task.IsFaulted)
        {
            Debug.LogException(task.Exception);
        }
    }

}
