/*
 * Opaque 8-byte native class whose one long field fills the whole size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct AcDbHandle
{
	private long storage;
}
