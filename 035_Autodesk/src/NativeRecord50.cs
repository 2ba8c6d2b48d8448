/*
 * Opaque 50-byte sequential native record, declared as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 50)]
[UnsafeValueType]
internal struct NativeRecord50
{
	private long storage;
}
