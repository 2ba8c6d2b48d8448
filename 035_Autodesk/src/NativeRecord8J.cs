/*
 * Opaque 8-byte sequential native C++ record holding one long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeRecord8J
{
	private long storage;
}
