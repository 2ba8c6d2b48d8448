using System.Collections.Generic;
using aux;
using JetBrains.Annotations;

public class NativeBackListenersStack
{
    [CanBeNull]
    public static NativeBackListenersStack Instance => LSingleton<NativeBackListenersStack>.Instance;

    public void Register(INativeBackListener listener)
    {
        // Duplicates are not checked, so registering twice needs two UnRegister calls.
        _listeners.Add(listener);
    }

    public void UnRegister(INativeBackListener listener)
    {
        _listeners.Remove(listener);
    }

    /// <summary>
    /// The most recently registered listener handles back. With no listeners the index is -1 and
    /// nothing is done.
    /// </summary>
    public void GoBack()
    {
        var listeners = _listeners;
        var index = listeners.Count - 1;
        if (index < 0)
        {
            return;
        }
        var topListener = listeners[index];

        topListener.HandleAndroidNativeBack();
    }

    private readonly List<INativeBackListener> _listeners = new List<INativeBackListener>();
}
