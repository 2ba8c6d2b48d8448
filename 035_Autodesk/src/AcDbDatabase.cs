/*
 * Opaque 16-byte native C++ class layout with no members exposed to managed code.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct AcDbDatabase
{
	private long storage;
}
