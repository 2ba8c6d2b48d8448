/*
 * Opaque 130-byte native C++ record, marked as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 130)]
[UnsafeValueType]
internal struct NativeRecord130
{
	private long storage;
}
