/*
 * Opaque 16-byte native C++ class layout, declared with one private long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct AcGeLineSeg3d
{
	private long storage;
}
