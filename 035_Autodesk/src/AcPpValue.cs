using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal partial struct AcPpValue
{
	private long _storage;

	/// <summary>
	/// Reset rebuilds the value in place through the native constructor.
	/// </summary>
	[SpecialName]
	public static unsafe void Reset(AcPpValue* A_0)
	{
		AcPpValue.Construct(A_0);
	}
}
