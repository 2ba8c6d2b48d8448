using System;
using UnityEngine;

namespace aux
{
    /// <summary> singleton for MonoBehaviours: the scene's instance, or a new GameObject holding one </summary>
    public class Singleton<T> where T : MonoBehaviour
    {
        private static T _instance;
        public static event Action OnInstantiated;

        private Singleton() { }

        /// <summary>
        /// The instance is looked up in the scene once, on the first Instance access or CreateInstance
        /// call, and created on a new GameObject when the scene has none. OnInstantiated fires only at
        /// that point, after the field is set.
        /// </summary>
        public static void CreateInstance()
        {
            if (_instance == null)
            {
                _instance = UnityEngine.Object.FindObjectOfType<T>(true);
                if (_instance == null)
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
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

        /// <summary> Calls action with the instance now if it exists, else once it is instantiated. </summary>
        public static void GetOrWait(Action<T> action)
        {
            if (IsInstantiated())
            {
                action(_instance);
                return;
            }
            Action handler = null;
            handler = () =>
            {
                OnInstantiated -= handler;
                action(_instance);
            };
            OnInstantiated += handler;
        }
    }
}
