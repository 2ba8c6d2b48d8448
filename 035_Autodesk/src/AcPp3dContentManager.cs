/*
 * Opaque 24-byte native C++ class layout declared with one long field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct AcPp3dContentManager
{
	private long storage;
}
