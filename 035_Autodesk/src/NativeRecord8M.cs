/*
 * Opaque 8-byte native C++ record with private long storage.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeRecord8M
{
	private long storage;
}
