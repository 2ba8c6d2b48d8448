/*
 * Opaque 42-byte sequential native record, declared as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 42)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeRecord42
{
	private long storage;
}
