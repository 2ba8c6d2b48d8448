/*
 * Integration bit flags, each a distinct power of two so they combine with |; Procore | Forge is
 * 0x05.
 */
using System;

namespace integration
{
    [Flags]
    public enum IntegrationFlags
    {
        None = 0x00,
        Procore = 0x01,
        Box = 0x02,
        Forge = 0x04,
        Sharepoint = 0x08,
        Asite = 0x10
    }
}
