/*
 * Opaque 8-byte partial struct laid out to match a native C++ class.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal partial struct AcPp3dConnection
{
	private long storage;
}
