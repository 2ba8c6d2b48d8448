/*
 * Opaque 8-byte native record whose only field is a long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeRecord8I
{
	private long storage;
}
