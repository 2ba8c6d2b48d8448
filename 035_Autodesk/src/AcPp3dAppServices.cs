/*
 * Opaque 8-byte native C++ class layout that exposes no members to managed code.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPp3dAppServices
{
	private long storage;
}
