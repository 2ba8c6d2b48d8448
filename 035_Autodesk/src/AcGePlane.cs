/*
 * Opaque 16-byte sequential native C++ class layout with no exposed fields.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct AcGePlane
{
	private long storage;
}
