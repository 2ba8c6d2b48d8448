/*
 * Buffers messages, warnings and errors written before the first Flush, then prints them in one
 * batch after UnityHelpersShared.LogAppStart, each kind in its own block. Once Flush has run, Log,
 * LogWarning and LogError write straight to the Unity console. The state is static, so buffering
 * ends at the first Flush from any instance or caller.
 */
using System.Text;
using aux;
using UnityEngine;

public class LogAfterAppStarts : MonoBehaviour
{
    static private bool logged = false;
    static private readonly StringBuilder logAppStart = new StringBuilder();
    static private readonly StringBuilder logWarningAppStart = new StringBuilder();
    static private readonly StringBuilder logErrorStart = new StringBuilder();

    static public void Log(string log)
    {
        if (logged)
        {
            Debug.Log(log);
        }
        else
        {
            // AppendLine adds a newline after the one already appended, so buffered entries end up
            // separated by a blank line.
            logAppStart.AppendLine(log + "\n");
        }
    }

    static public void LogWarning(string log)
    {
        if (logged)
        {
            Debug.LogWarning(log);
        }
        else
        {
            logWarningAppStart.AppendLine(log + "\n");
        }
    }

    static public void LogError(string log)
    {
        if (logged)
        {
            Debug.LogError(log);
        }
        else
        {
            logErrorStart.AppendLine(log + "\n");
        }
    }

    static public void Flush()
    {
        if (!logged)
        {
            logged = true;
            Log();

            logAppStart.Clear();
            logWarningAppStart.Clear();
            logErrorStart.Clear();
        }
    }

    /// <summary>
    /// This runs every frame, but Flush does nothing after its first run because logged stays true.
    /// </summary>
    private void LateUpdate()
    {
        Flush();
    }

    static private void Log() 
    {
        UnityHelpersShared.LogAppStart();

        Debug.Log("=============================== output collected logs ===============================");
        string log = logAppStart.ToString();
        logAppStart.Clear();
        // The plain header always prints, while the warning and error headers print only when
        // their buffer has content.
        if (!string.IsNullOrEmpty(log))
        {
            Debug.Log(log);
        }

        log = logWarningAppStart.ToString();
        logWarningAppStart.Clear();
        if (!string.IsNullOrEmpty(log))
        {
            Debug.LogWarning("=============================== output collected warning logs ===============================");
            Debug.LogWarning(log);
        }
        
        log = logErrorStart.ToString();
        logErrorStart.Clear();
        if (!string.IsNullOrEmpty(log))
        {
            Debug.LogError("=============================== output collected error logs ===============================");
            Debug.LogError(log);
        }
    }
}
