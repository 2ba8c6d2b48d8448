/*
 * Opaque 16-byte native C++ class layout holding one private long field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct AcGiDrawable
{
	private long storage;
}
