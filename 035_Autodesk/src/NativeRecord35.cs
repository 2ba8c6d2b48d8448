/*
 * Opaque 35-byte native record with long storage, flagged as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 35)]
[UnsafeValueType]
internal struct NativeRecord35
{
	private long storage;
}
