/*
 * Opaque 60-byte sequential native record whose storage field is an int.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 60)]
internal struct NativeRecord60
{
	private int storage;
}
