/*
 * Opaque 24-byte native C++ record; Size pads past its long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeRecord24C
{
	private long storage;
}
