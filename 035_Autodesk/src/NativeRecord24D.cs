/*
 * Opaque 24-byte native record laid out to match a C++ class.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeRecord24D
{
	private long storage;
}
