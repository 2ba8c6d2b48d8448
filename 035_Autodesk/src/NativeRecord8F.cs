/*
 * Opaque 8-byte sequential native C++ record, sized to one long.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeRecord8F
{
	private long storage;
}
