/*
 * Gives a zero-based view over Project.Props5.ArrayStates, which reserves index 0, plus a pool
 * that reuses these views by size. Each call shifts the index up by one going in and down by one
 * coming out. The pool hands out reset instances and takes them back for later Get calls of the
 * same size.
 */
using Project = ralveto.Project;
using System.Collections.Generic;
using System.Linq;

namespace ralveto {
    public class ArrayStatesZeroIndexed {
        private readonly Project.Props5.ArrayStates _states;

        public ArrayStatesZeroIndexed( int count ) {
            _states = new( count + 1 /*0 index special*/);
        }

        /// <summary>
        /// Number of packets in module
        /// </summary>
        public int Count {
            get => _states.Count - 1; // extra index is not included
        }

        /// <summary>
        /// Number of setted packets
        /// </summary>
        public int CountSetted {
            get => _states.CountSetted;
        }

        /// <summary>
        /// Example: Set(0, true) writes inner index 1.
        /// </summary>
        public void Set( int indx, bool value ) {
            int indxOneIndexed = indx + 1;
            _states.Set( indxOneIndexed, value );
        }

        /// <summary>
        /// Searches from from+1 inside; an inner result of 7 becomes 6, and -1, meaning nothing
        /// set, passes through unchanged.
        /// </summary>
        public int NextSetBit( int from ) {
            int nextSettedIndex = _states.NextSetBit( from + 1 );
            if( nextSettedIndex == -1 )
                return nextSettedIndex;
            else
                return nextSettedIndex - 1;
        }

        public void Reset() {
            _states.Reset();
        }
    }

    public class PoolArrayStatesZeroIndexed {
        private readonly Dictionary<int, List<ArrayStatesZeroIndexed>> _sizeToStatesPool = new();

        /// <summary>
        /// Counts only idle instances, across all sizes, not the ones handed out.
        /// </summary>
        public int PoolSize
            => _sizeToStatesPool.Values.Sum( x => x.Count );

        /// <summary>
        /// Takes the most recently released instance of that size and resets it, so a pooled
        /// instance keeps its bits until reuse.
        /// </summary>
        public ArrayStatesZeroIndexed Get( int statesSize ) {
            if( !_sizeToStatesPool.TryGetValue( statesSize, out List<ArrayStatesZeroIndexed> listStates ) ) {
                listStates = new();
                _sizeToStatesPool.Add( statesSize, listStates );
            }
            if( listStates.Count > 0 ) {
                ArrayStatesZeroIndexed states = listStates[listStates.Count - 1];
                listStates.RemoveAt( listStates.Count - 1 );
                states.Reset();
                return states;
            } else
                return new( statesSize );
        }

        /// <summary>
        /// Files the instance under states.Count, the key a later Get for that size looks it up by.
        /// </summary>
        public void Release( ArrayStatesZeroIndexed states ) {
            if( !_sizeToStatesPool.TryGetValue( states.Count, out List<ArrayStatesZeroIndexed> value ) ) {
                value = new();
                _sizeToStatesPool.Add( states.Count, value );
            }
            value.Add( states );
        }
    }
}
