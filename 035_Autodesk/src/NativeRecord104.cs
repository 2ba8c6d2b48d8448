/*
 * Opaque 104-byte native record, declared with one long and marked as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 104)]
internal struct NativeRecord104
{
	private long storage;
}
