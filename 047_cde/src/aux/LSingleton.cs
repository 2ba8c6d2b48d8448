/*
 * Lazily creates one T per closed generic type on the first Instance read or CreateInstance call,
 * and raises OnInstantiated once, right after that creation. The private constructor stops
 * LSingleton itself from being constructed, and T needs a public parameterless constructor.
 */
using System;
using UnityEngine;

namespace aux
{
    /// <summary> singleton for non-MonoBehaviours </summary>
    public class LSingleton<T> where T : class, new()
    {
        private static T _instance;
        public static event Action OnInstantiated;

        private LSingleton() { }

        public static void CreateInstance()
        {
            if (_instance == null)
            {
                _instance = new T();
                OnInstantiated?.Invoke();
            }
        }

        public static T Instance
        {
            get
            {
                CreateInstance();
                return _instance;
            }
        }

        public static bool IsInstantiated()
        {
            return _instance != null;
        }
    }
}
