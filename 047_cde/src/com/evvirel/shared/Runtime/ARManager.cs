/*
 * Holds one process-wide IARManager that other code reads through static accessors. ARManagerEmpty
 * is an implementation that reports AR as inactive while still allowing head rotation.
 */
using UnityEngine;

namespace com.evvirel.shared.Runtime
{
    public class ARManagerShared
    {
        public static IARManager Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Call this before Active or CanRotateHead is read, because both properties read Instance
        /// without a null check.
        /// </summary>
        public static void SetInstance(IARManager isntance)
        {
            Instance = isntance;
        }

        public static bool Active
        {
            get
            {
                return Instance.ARActive;
            }
        }

        public static bool CanRotateHead
        {
            get
            {
                return Instance.CanRotateHead;
            }
        }
    }

    public class ARManagerEmpty : IARManager
    {
        public bool ARActive
        {
            get
            {
                return false;
            }
        }

        public bool CanRotateHead
        {
            get
            {
                return true;
            }
        }
    }
}
