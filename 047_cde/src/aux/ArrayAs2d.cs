/*
 * Stores a two-dimensional grid in one flat array in row-major order, so each row of dim1Size
 * elements sits contiguously. The indexer maps a pair of indices to its flat slot, and GetLength
 * reports the two sizes given at construction.
 */
using System;

namespace aux
{
    public sealed class ArrayAs2d<T>
    {
        #region Fields

        private readonly T[] _array;
        private readonly int _dim0Size;
        private readonly int _dim1Size;

        #endregion

        #region Lifecycle

        public ArrayAs2d(int dim0Size, int dim1Size)
        {
            _array = new T[dim0Size * dim1Size];
            _dim0Size = dim0Size;
            _dim1Size = dim1Size;
        }

        #endregion

        #region Elements

        public T this[int index0, int index1]
        {
            // The flat slot is index0 * dim1Size + index1; for a 3×4 grid, [2,1] reads slot 2*4+1
            // = 9.
            get => _array[index0 * _dim1Size + index1];
            set => _array[index0 * _dim1Size + index1] = value;
        }

        public int Length => _array.Length;

        public int GetLength(int dimension)
        {
            switch (dimension)
            {
                case 0: return _dim0Size;
                case 1: return _dim1Size;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        #endregion

        #region Fill

        public void Fill(T val)
        {
            Array.Fill(_array, val);
        }

        #endregion
    }
}
