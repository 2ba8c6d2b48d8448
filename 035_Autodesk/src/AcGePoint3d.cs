/*
 * Opaque 24-byte native class layout whose declared storage field is a double.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct AcGePoint3d
{
	private double storage;
}
