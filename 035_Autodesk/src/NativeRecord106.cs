/*
 * Opaque 106-byte native C++ record flagged as an unsafe value type.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 106)]
internal struct NativeRecord106
{
	private long storage;
}
