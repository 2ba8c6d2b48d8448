/*
 * Opaque 122-byte native C++ record, declared as an unsafe value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 122)]
internal struct NativeRecord122
{
	private long storage;
}
