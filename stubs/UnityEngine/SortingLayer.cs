// Stand-in for UnityEngine.SortingLayer: the project's sorting layers ("Default" first, id 0); the
// host adds the others the project defines.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct SortingLayer
    {
        private static readonly List<SortingLayer> all = new List<SortingLayer> { new SortingLayer { id = 0, name = "Default" } };

        public int id { get; private set; }
        public string name { get; private set; }

        public static SortingLayer[] layers => all.ToArray();

        /// <summary>Host side: defines a sorting layer after the others; gives its id.</summary>
        public static int Add(string name)
        {
            var layer = new SortingLayer { id = all.Count, name = name };
            all.Add(layer);
            return layer.id;
        }

        /// <summary>The id of the named layer; 0 (Default) for a name the project does not define.</summary>
        public static int NameToID(string name)
        {
            foreach (var l in all)
                if (l.name == name) return l.id;
            return 0;
        }
    }
}
