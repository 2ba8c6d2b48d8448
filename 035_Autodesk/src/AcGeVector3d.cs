/*
 * Opaque 24-byte native C++ class layout declared with a double storage field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct AcGeVector3d
{
	private double storage;
}
