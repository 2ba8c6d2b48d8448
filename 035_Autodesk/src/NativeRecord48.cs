/*
 * Opaque 48-byte native record with long storage, marked as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size = 48)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeRecord48
{
	private long storage;
}
