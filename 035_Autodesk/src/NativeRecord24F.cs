/*
 * Opaque 24-byte native C++ record exposing no members to managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeRecord24F
{
	private long storage;
}
