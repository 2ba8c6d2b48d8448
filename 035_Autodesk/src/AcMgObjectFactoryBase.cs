/*
 * Opaque 8-byte native C++ class layout, sized to a single long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcMgObjectFactoryBase
{
	private long storage;
}
