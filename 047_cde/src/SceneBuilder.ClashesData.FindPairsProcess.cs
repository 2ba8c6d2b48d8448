/*
 * Runs one pair search between two instances and exposes its results, with a container that
 * records processed object pairs without limit. Exec stores the cancel state, starts the search,
 * and closes the narrow-phase item afterwards. GetInsidePairs then reads the clashed pairs from
 * the processed set chosen by the rules.
 */
using System;
using System.Collections.Generic;
using Log = amazon.lib.Log;
using Evvirel.Clashes;
using vim;
using static ralveto.Utils;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.DBConnection;

public sealed partial class SceneBuilder
{
    public abstract partial class ClashesData
    {
        internal abstract partial class FindPairsProcess
        {
            /// <summary>
            /// Returns the number of pairs visited. When the collection fills, the exception is
            /// caught, MaxCollidedObjectsReached is set, and 0 is returned because the count was
            /// never assigned. The finally block logs and closes the narrow-phase item on every
            /// exit, including exceptions not caught here.
            /// </summary>
            public int Exec(UserCancelState userCancelState)
            {
                int numPairVisited = 0;
                this.userCancelState = userCancelState;

                try
                {
                    numPairVisited = findPairs(0, 0, 1);
                }
                catch (CollectionFullException)
                {
                    MaxCollidedObjectsReached = true;
                    Log.Write($"MaxCollidedObjectsReached ({rules.MaxPointCloudSubClashes})");
                }
                finally
                {
                    if (narrowPhaseItem != null)
                    {
                        if (narrowPhaseItem.NumIgnoredLinesFragments > 0)
                            Log.Write($"has {narrowPhaseItem.NumIgnoredLinesFragments} ignored lines fragments " +
                                      $"[{InstA.Name} vs {instB.Name}]");
                        narrowPhaseItem.Close();
                        Log.Write(GlobalConfig.LogFlag.ClashesDevelopment,
                            $"processed size: {processedFirstObject.Count} firstObjects, " +
                            $"{processedGeometry.Count} geometries, {processedObj.Count} objs");
                    }
                }
                return numPairVisited;
            }

            /// <summary>
            /// Enumerates lazily, so the set is read when the caller iterates, not when this is
            /// called. Only pairs with a stored clash are yielded, and in a duplicate search only
            /// those with no non-duplicated objects remaining.
            /// </summary>
            public IEnumerable<ClashesPair> GetInsidePairs()
            {
                HashSet<ClashesSortedPair> processed = rules.IsCollideAsFirstObject ? processedFirstObject : processedGeometry;
                foreach (ClashesSortedPair p in processed)
                {
                    if (p.clashedPair.HasValue)
                    {
                        if (p.NonDublicatedObjectsRemains == 0 || rules.TestTypeEnum != TestTypeEnum.FindDublicates)
                            yield return p.clashedPair.Value;
                    }
                }
            }
            /// <summary>
            /// A set of processed pairs split across hash sets of at most 4,000,000 entries each.
            /// Sets fill in order, and a new one is added only when all existing ones are full.
            /// </summary>
            protected class ProcessedObjects
            {
                private readonly HashSet<ClashesSortedPairLite> _processedObj = new HashSet<ClashesSortedPairLite>();
                private readonly List<HashSet<ClashesSortedPairLite>> _processedObjList = new List<HashSet<ClashesSortedPairLite>>();

                private const int _maxHashSetSize = 4_000_000;

                /// <summary>
                /// Returns true only for a pair not seen before. While the first set is below the
                /// cap, no overflow set exists yet, so adding there is enough. After that, each
                /// full set is checked with Contains, and the first set with room takes the pair.
                /// No set can come after it, because a new set is appended only when every earlier
                /// one is full.
                /// </summary>
                public bool Add(in ClashesSortedPairLite pair)
                {
                    if (_processedObj.Count < _maxHashSetSize)
                        return _processedObj.Add(pair);

                    if(_processedObj.Contains(pair))
                        return false;

                    for (int i = 0; i < _processedObjList.Count; i++ )
                    {
                        var hashSet = _processedObjList[i];
                        if (hashSet.Count < _maxHashSetSize)
                            return hashSet.Add(pair);

                        if (hashSet.Contains(pair))
                            return false;
                    }

                    // The new set is created with capacity for the full 4,000,000 entries up
                    // front.
                    var newHashSet = new HashSet<ClashesSortedPairLite>(_maxHashSetSize);
                    _processedObjList.Add(newHashSet);
                    Log.Write(GlobalConfig.LogFlag.ClashesDevelopment, $"_processedObjList.Count = {_processedObjList.Count}");
                    return newHashSet.Add(pair);
                }

                /// <summary>
                /// Total across the first set and all overflow sets. Each pair is stored in only
                /// one of them, so nothing is counted twice.
                /// </summary>
                public int Count
                {
                    get
                    {
                        int count = _processedObj.Count;
                        for (int i = 0; i < _processedObjList.Count; i++)
                        {
                            count += _processedObjList[i].Count;
                        }
                        return count;
                    }
                }
            }
        }
    }
}
