/*
 * Tracks one-time initialisation of a named object. Callers check CheckCanBeginInit before
 * initialising, call SetInitDone afterwards, and check CheckMustBeInited before use. Each failed
 * check logs an error with the name and returns false.
 */
using UnityEngine;

namespace aux
{
    public class InitGuard
    {
        private readonly string name;
        private bool initialized;

        public InitGuard(string name)
        {
            this.name = name;
        }

        public bool CheckCanBeginInit()
        {
            if (initialized)
            {
                Debug.LogError("Repeated call Init() on " + name + "!");
                return false;
            }

            return true;
        }

        public bool CheckMustBeInited()
        {
            if (!initialized)
            {
                Debug.LogError("Forgot to call Init on " + name + "!");
                return false;
            }

            return true;
        }

        public void SetInitDone()
        {
            initialized = true;
        }
    }
}
