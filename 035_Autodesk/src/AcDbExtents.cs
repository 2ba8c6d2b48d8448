/*
 * Opaque 48-byte native class layout; Size pads past its single long field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct AcDbExtents
{
	private long storage;
}
