/*
 * Opaque 24-byte native C++ record declared with one long field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeRecord24A
{
	private long storage;
}
