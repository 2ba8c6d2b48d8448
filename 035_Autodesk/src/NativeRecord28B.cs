/*
 * Opaque 28-byte sequential native record whose storage field is an int.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeRecord28B
{
	private int storage;
}
