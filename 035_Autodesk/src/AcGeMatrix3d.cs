/*
 * Opaque 128-byte native class, marked as an unsafe value type, with double-typed storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 128)]
internal struct AcGeMatrix3d
{
	private double storage;
}
