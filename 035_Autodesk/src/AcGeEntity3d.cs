/*
 * Opaque 16-byte sequential struct that reserves room for a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct AcGeEntity3d
{
	private long storage;
}
