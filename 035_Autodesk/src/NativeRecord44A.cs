/*
 * Opaque 44-byte native record with long storage, flagged as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct NativeRecord44A
{
	private long storage;
}
