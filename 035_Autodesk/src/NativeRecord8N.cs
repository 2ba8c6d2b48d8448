/*
 * Opaque 8-byte sequential native record, exactly one long wide.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeRecord8N
{
	private long storage;
}
