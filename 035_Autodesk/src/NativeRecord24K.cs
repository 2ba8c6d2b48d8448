/*
 * Opaque 24-byte native C++ record; only its total size matters here.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeRecord24K
{
	private long storage;
}
