/*
 * Opaque 24-byte sequential native C++ record, storage typed as long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeRecord24H
{
	private long storage;
}
