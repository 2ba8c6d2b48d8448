/*
 * Opaque 120-byte sequential native record, marked as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 120)]
internal struct NativeRecord120
{
	private long storage;
}
