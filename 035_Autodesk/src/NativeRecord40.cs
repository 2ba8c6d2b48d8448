/*
 * Opaque 40-byte native C++ record flagged as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct NativeRecord40
{
	private long storage;
}
