/*
 * Opaque 36-byte native C++ record with long storage, marked as unsafe.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct NativeRecord36A
{
	private long storage;
}
