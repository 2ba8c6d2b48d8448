/*
 * Bit flags for message severity; ALL sets all four bits, and Warning | Error gives 0b1100.
 */
using System;

namespace messagesqueue
{
    [Flags]
    public enum Severity
    {
        NONE    = 0,
        Info    = 0b0001,
        Success = 0b0010,
        Warning = 0b0100,
        Error   = 0b1000,
        ALL     = 0b1111
    }
}
