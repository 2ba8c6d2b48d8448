/*
 * Opaque 19-byte native record declared with one long, marked as unsafe.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 19)]
internal struct NativeRecord19
{
	private long storage;
}
