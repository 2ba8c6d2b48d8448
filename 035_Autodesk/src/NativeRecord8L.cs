/*
 * Opaque 8-byte native record laid out sequentially for a C++ class.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeRecord8L
{
	private long storage;
}
