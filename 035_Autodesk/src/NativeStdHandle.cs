/// <summary>
/// Native C++ class type with a special-name CopyFrom that takes target and source pointers.
/// </summary>
[System.Runtime.CompilerServices.NativeCppClass]
internal struct NativeStdHandle
{
	[System.Runtime.CompilerServices.SpecialName]
	public static unsafe void CopyFrom(NativeStdHandle* target, NativeStdHandle* source)
	{
	}
}
