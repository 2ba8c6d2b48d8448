/*
 * Defines TreeFlags, a set of bit flags meant to be combined with bitwise OR. Each member other
 * than None is a distinct single bit.
 */
using System;

namespace GarveNia
{
    [Flags]
    internal enum TreeFlags
    {
        None                    = 0,
        Level                   = 1 << 0,
        Category                = 1 << 1,
        Family                  = 1 << 2,
        DbgNoMeshHier           = 1 << 3,
        /// <summary>
        /// Bit 4 is not assigned; values jump from 1 &lt;&lt; 3 to 1 &lt;&lt; 5.
        /// </summary>
        DontUseAnalytic         = 1 << 5,
        DontFixTree             = 1 << 6,
        StoreInstancePosToElem  = 1 << 7,
        DontExpandHostObject    = 1 << 8,
        UseElementNameForInstance = 1 << 9,
        WriteSubmeshAsNode      = 1 << 10,
        DontCheckExistingElementId = 1 << 11,
        DontCreatePreview       = 1 << 12,
        NoDefferedMeshId        = 1 << 13,
        FabricationParts        = 1 << 14
    }
}
