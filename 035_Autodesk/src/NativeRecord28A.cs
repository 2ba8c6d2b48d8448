/*
 * Opaque 28-byte native C++ record declared with a single int field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeRecord28A
{
	private int storage;
}
