/*
 * Opaque 8-byte native C++ record declared with a single long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeRecord8O
{
	private long storage;
}
