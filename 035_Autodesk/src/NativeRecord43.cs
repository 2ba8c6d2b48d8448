/*
 * Opaque 43-byte native C++ record with long storage, marked as unsafe.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 43)]
internal struct NativeRecord43
{
	private long storage;
}
