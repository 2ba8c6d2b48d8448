/*
 * Opaque 36-byte native C++ record declared with a single int field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct NativeRecord36B
{
	private int storage;
}
