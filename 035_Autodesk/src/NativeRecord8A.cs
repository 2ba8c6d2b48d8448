/*
 * Opaque 8-byte native C++ record, exactly one long field wide.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeRecord8A
{
	private long storage;
}
