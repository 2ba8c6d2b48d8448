/*
 * Re-broadcasts Unity's application quit and pause callbacks as C# events, so any code can
 * subscribe through the shared singleton instance without being a MonoBehaviour itself.
 */
using System;

using ralveto;
using aux;


public class ApplicationQuitAndPauseListener : UnityEngine.MonoBehaviour
{
    public static ApplicationQuitAndPauseListener Instance
    {
        get { return Singleton<ApplicationQuitAndPauseListener>.Instance; }
    }

    public event System.Action Event_OnApplicationQuit;
    public event Action<bool> Event_OnApplicationPause;

    private void OnApplicationQuit()
    {
        Event_OnApplicationQuit?.Invoke();
    }

    private void OnApplicationPause(bool pause)
    {
        Event_OnApplicationPause?.Invoke(pause);
    }
}
