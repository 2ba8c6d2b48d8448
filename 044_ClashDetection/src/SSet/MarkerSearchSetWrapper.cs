/*
 * Turns a flat list of search sets, linked by ParentGUID, into a tree of wrappers and returns the
 * top-level folders. Each GUID gets at most one wrapper, created on first lookup, so a child can
 * be attached before or after its parent appears in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using vim;

namespace SSet
{
    public class MarkerSearchSetWrapper
    {
        public readonly MarkerSearchSet markerSearchSet;
        public MarkerSearchSetWrapper Parent { get; set; }
        public readonly List<MarkerSearchSetWrapper> children = new List<MarkerSearchSetWrapper>();

        public MarkerSearchSetWrapper(MarkerSearchSet markerSearchSet)
        {
            this.markerSearchSet = markerSearchSet;
        }

        /// <summary>
        /// Example: folder A (parent Guid.Empty) and set B (parent A). A finds no parent and is a
        /// folder, so it goes into the result; B is added to A.children with Parent = A. If B comes
        /// first, A's wrapper is created during B's parent lookup and A is added to the result
        /// later.
        /// </summary>
        public static List<MarkerSearchSetWrapper> BuildHierarchy(List<MarkerSearchSet> rawSets)
        {
            var res = new List<MarkerSearchSetWrapper>();

            var createdSets = new Dictionary<Guid, MarkerSearchSetWrapper>();

			[CanBeNull]
            MarkerSearchSetWrapper GetOrCreateWrapper(Guid guid)
            {
                if (createdSets.TryGetValue(guid, out var dbSetWrapper))
                {
                    return dbSetWrapper;
                }
                
                // Guid.Empty never gets a wrapper, so an empty ParentGUID means top level. A
                // parent GUID missing from rawSets also yields null.
                if (guid != Guid.Empty)
                {
                    // Linear search for each new wrapper, so the build is quadratic in the number
                    // of sets; with duplicate GUIDs, the first match wins.
                    var rawData = rawSets.FirstOrDefault(s => s.GUID == guid);
					if (rawData != null)
					{
						var setWrapper = new MarkerSearchSetWrapper(rawData);
						createdSets.Add(guid, setWrapper);
						return setWrapper;
					}
                }

                return null;
			}

            foreach (var currentRawData in rawSets)
            {
                var currentMarkerWrapper = GetOrCreateWrapper(currentRawData.GUID);
                var parentMarkerWrapper = GetOrCreateWrapper(currentRawData.ParentGUID);

                if (parentMarkerWrapper != null)
                {
                    res.Remove(currentMarkerWrapper);
                    parentMarkerWrapper.AddChild(currentMarkerWrapper);
                    currentMarkerWrapper.Parent = parentMarkerWrapper;
                }
                else
                {
                    // Sets without a resolvable parent enter the result only if they are folders;
                    // others are left out of the tree.
                    if (currentRawData.IsFolder())
					{
						res.Add(currentMarkerWrapper);
					}
				}
            }
            return res;
        }

        private void AddChild(MarkerSearchSetWrapper childWrapper)
        {
            children.Add(childWrapper);
		}
    }
}
