/*
 * Opaque 24-byte sequential native record holding a private long.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct NativeRecord24B
{
	private long storage;
}
