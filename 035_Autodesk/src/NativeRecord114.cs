/*
 * Opaque 114-byte native C++ record, declared as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 114)]
[NativeCppClass]
internal struct NativeRecord114
{
	private long storage;
}
