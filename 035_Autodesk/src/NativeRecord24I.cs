/*
 * Opaque 24-byte native C++ record with a single long storage field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct NativeRecord24I
{
	private long storage;
}
