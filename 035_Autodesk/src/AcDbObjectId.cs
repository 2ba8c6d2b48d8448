/*
 * Public opaque 8-byte native value, exactly one long wide, with no accessible members.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct AcDbObjectId
{
	private long storage;
}
