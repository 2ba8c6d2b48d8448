/*
 * Opaque 16-byte native C++ class layout with no members beyond private storage.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct AcDbObject
{
	private long storage;
}
