/*
 * Opaque 33-byte native C++ record, marked as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 33)]
[UnsafeValueType]
internal struct NativeRecord33
{
	private long storage;
}
