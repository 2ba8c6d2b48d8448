/*
 * Opaque 12-byte sequential native record whose storage field is an int.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NativeRecord12B
{
	private int storage;
}
