/*
 * Builds a 32-bit FNV-1a style hash: each Add XORs a whole int (or a value's GetHashCode) into the
 * state and multiplies by the FNV prime, and Get returns the state as an int.
 */
using System.Runtime.CompilerServices;

namespace ralveto.Hash {
	public ref struct Fnv1AHash32 {
		const uint Seed = 2166136261U;

		uint _hash;

		public Fnv1AHash32(uint v = Seed) {
			_hash = v;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(int value) {
			_hash ^= (uint)value;
			_hash *= 16777619U;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add<T>(T value) where T : struct
			=> Add(value.GetHashCode());

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(object value) => Add(value.GetHashCode());

		public readonly int Get() => (int)_hash;
	}
}
