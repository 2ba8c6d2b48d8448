/*
 * Opaque 38-byte native record, marked as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 38)]
internal struct NativeRecord38
{
	private long storage;
}
