// Written from its caller ClashesAPI (ClashesAPI : SingletonFT<ClashesAPI>, used as ClashesAPI.Instance): a plain
// (not MonoBehaviour) singleton base, made on first use and safe to reach from worker threads.
using System;
using System.Threading;

public abstract class SingletonFT<T> where T : class, new()
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null)
                Interlocked.CompareExchange(ref _instance, new T(), null);
            return _instance;
        }
    }

    public static bool Exists => _instance != null;
}
