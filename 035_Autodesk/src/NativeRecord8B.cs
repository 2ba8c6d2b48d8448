/*
 * Opaque 8-byte sequential native record that fits a single long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeRecord8B
{
	private long storage;
}
