/*
 * Opaque 12-byte native C++ record declared with a single int field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NativeRecord12A
{
	private int storage;
}
