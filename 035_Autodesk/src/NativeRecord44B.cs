/*
 * Opaque 44-byte native C++ record declared with a single int field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct NativeRecord44B
{
	private int storage;
}
