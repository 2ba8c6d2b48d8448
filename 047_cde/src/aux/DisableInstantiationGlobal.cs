/*
 * Declares a static read-write boolean flag and an empty exception type.
 */
using System;

namespace aux
{
    public static class DisableInstantiationGlobal
    {
        public static bool Value { get; set; }
    }

    public class InstantiationAttemptException : Exception { }
}
