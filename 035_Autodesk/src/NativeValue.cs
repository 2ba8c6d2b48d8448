/*
 * Opaque 24-byte native value whose copy and destroy hooks hand both pointers to native routines.
 * CopyFrom skips the native copy when the target is null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct NativeValue
{
	long storage;

	[SpecialName]
	public static unsafe void CopyFrom(NativeValue* target, NativeValue* source)
	{
		if (target != null)
		{
			Module1.auj((std.cx*)target, (std.cx*)source);
		}
	}

	[SpecialName]
	public static unsafe void Destruct(NativeValue* target)
	{
		// Destruct passes the target pointer on without a null check.
		Module1.yh((std.cx*)target);
	}
}
