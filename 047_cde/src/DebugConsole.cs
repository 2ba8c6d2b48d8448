// Written from its callers: the in-app debug console. Messages are formatted and passed to Unity's log; watch
// variables are kept by name so the console can show them.
using System.Collections.Generic;

public static class DebugConsole
{
    private static readonly Dictionary<string, WatchVar> watchVars = new Dictionary<string, WatchVar>();

    public static IReadOnlyDictionary<string, WatchVar> WatchVars => watchVars;

    public static void Log(object message, params object[] args) => UnityEngine.Debug.Log(Format(message, args));

    public static void LogWarning(object message, params object[] args) => UnityEngine.Debug.LogWarning(Format(message, args));

    public static void LogError(object message, params object[] args) => UnityEngine.Debug.LogError(Format(message, args));

    public static void RegisterWatchVar(string name, WatchVar watchVar)
    {
        lock (watchVars)
            watchVars[name] = watchVar;
    }

    private static string Format(object message, object[] args)
    {
        var text = message?.ToString() ?? "null";
        return args == null || args.Length == 0 ? text : string.Format(text, args);
    }
}
