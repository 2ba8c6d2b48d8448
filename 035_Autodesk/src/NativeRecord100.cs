/*
 * Opaque 100-byte native C++ record, marked as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 100)]
internal struct NativeRecord100
{
	private long storage;
}
