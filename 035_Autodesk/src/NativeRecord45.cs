/*
 * Opaque 45-byte native C++ record, marked as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 45)]
internal struct NativeRecord45
{
	private long storage;
}
