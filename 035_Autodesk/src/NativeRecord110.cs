/*
 * Opaque 110-byte sequential native record, marked as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 110)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeRecord110
{
	private long storage;
}
