/*
 * Opaque 118-byte native C++ record flagged as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 118)]
internal struct NativeRecord118
{
	private long storage;
}
