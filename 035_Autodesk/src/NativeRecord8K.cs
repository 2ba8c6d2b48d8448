/*
 * Opaque 8-byte native C++ record, one long field in size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeRecord8K
{
	private long storage;
}
