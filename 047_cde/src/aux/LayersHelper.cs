/*
 * Lists and looks up layer names across the 32 layer indices. The list is built on first use and
 * reused unchanged afterward.
 */
using System.Collections.Generic;
using UnityEngine;

namespace aux
{
    public static class LayersHelper
    {
        private static string[] _layersHash;
        private const int IntMaxPower = 32;

        public static string[] GetLayers()
        {
            if (_layersHash == null)
            {
                List<string> layers = new List<string>(IntMaxPower);

                for (int i = 0; i < IntMaxPower; ++i)
                {
                    string name = LayerMask.LayerToName(i);
                    // Names for which LayerToName returns null are skipped, so a position in the
                    // array equals the layer number only while nothing before it was skipped.
                    if (name != null)
                        layers.Add(name);
                }

                _layersHash = layers.ToArray();
            }

            return _layersHash;
        }

        public static bool HasLayer(string layer)
        {
            // This call is made only to fill the cache before the loop reads it.
            GetLayers();

            EqualityComparer<string> comparer = EqualityComparer<string>.Default;
            for (int i = 0, n = _layersHash.Length; i < n; i++)
            {
                // The default string comparer gives an exact, case-sensitive match.
                if (comparer.Equals(_layersHash[i], layer))
                    return true;
            }

            return false;
        }
    }
}
