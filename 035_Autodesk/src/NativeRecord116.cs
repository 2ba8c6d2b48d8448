/*
 * Opaque 116-byte native record with one long field, marked as unsafe.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 116)]
internal struct NativeRecord116
{
	private long storage;
}
