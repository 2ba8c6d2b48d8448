/*
 * Forwards messages to the Unity console, choosing the log call from the message level.
 */
using System;

using UnityEngine;

public class UnityLogger : ILogger
{
    public virtual void Report(ralveto.MessageLevel level, string message, string description)
    {
        // When there is a description, it goes on a second line; an empty or null description
        // leaves the message alone.
        var unityMessage = string.IsNullOrEmpty(description) ? message : message + '\n' + description;

        var unityLogger = GetUnityLogger(level);

        unityLogger(unityMessage);
    }

    /// <summary>
    /// Warning and Error map to their Unity calls, and every other level, including None, goes to
    /// Debug.Log.
    /// </summary>
    private static Action<object> GetUnityLogger(ralveto.MessageLevel level)
    {
        switch (level)
        {
            case ralveto.MessageLevel.Warning: return Debug.LogWarning;
            case ralveto.MessageLevel.Error: return Debug.LogError;
            default: return Debug.Log;
        }
    }
}
