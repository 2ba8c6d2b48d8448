/*
 * Opaque 8-byte partial struct whose layout matches a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal partial struct AcPp3dConnectionIterator
{
	private long storage;
}
