/*
 * Opaque 24-byte native record declared with one private long field.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct NativeRecord24G
{
	private long storage;
}
