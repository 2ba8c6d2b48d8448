/*
 * Opaque 46-byte sequential native record flagged as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 46)]
[NativeCppClass]
internal struct NativeRecord46
{
	private long storage;
}
