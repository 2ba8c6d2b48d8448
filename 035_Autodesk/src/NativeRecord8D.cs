/*
 * Opaque 8-byte native record laid out to match a C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeRecord8D
{
	private long storage;
}
