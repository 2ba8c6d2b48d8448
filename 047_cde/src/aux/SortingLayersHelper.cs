/*
 * Named sorting layers whose numeric IDs are looked up from Unity once, on first use, and cached
 * in each LazyLayer. A LazyLayer converts implicitly to its ID or its name. It can also stamp its
 * ID onto every Renderer under a root, inactive ones included. Order holds ordering constants
 * spaced by 5 from -10 to 10, with Default at 0.
 */
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;
using vim;
using Debug = UnityEngine.Debug;

namespace aux
{
    public static class SortingLayersHelper
    {
        public static readonly LazyLayer ToolsLayer = new LazyLayer("Tools");
        public static readonly LazyLayer ClashesLayer = new LazyLayer("Clashes");
        public static readonly LazyLayer IssuePinsLayer = new LazyLayer("IssuePins");

        public class LazyLayer
        {
            public readonly string Name;

            /// <summary>
            /// Stays null until the first Id read, so constructing a layer in a static field does
            /// not touch SortingLayer.
            /// </summary>
            int? id;
            public int Id
            {
                get
                {
                    if (!id.HasValue)
                    {
                        id = SortingLayer.NameToID(Name);
                    }

                    return id.Value;
                }
            }

            public LazyLayer(string name)
            {
                Name = name;
            }

            public void ApplyToChildRenderers(GameObject root)
            {
                using var db = ListPool<Renderer>.Get(out var renderers);

                // includeInactive is true, so disabled children are updated too; the list comes
                // from ListPool and is returned at scope exit.
                root.GetComponentsInChildren(true, renderers);

                foreach (var r in renderers)
                {
                    r.sortingLayerID = Id;
                }
            }

            /// <summary>
            /// Calls are kept only when UNITY_EDITOR is defined; the method logs an error when no
            /// sorting layer has this name.
            /// </summary>
            [Conditional("UNITY_EDITOR")]
            private static void CheckLayer(string name)
            {
                if (!SortingLayer.layers.Any(layer => layer.name.Equals(name)))
                {
                    Debug.LogError($"There is no {name} sorting layer!");
                }
            }

            /// <summary>
            /// Lets a LazyLayer be passed where an int layer ID is expected, which triggers the
            /// lazy lookup.
            /// </summary>
            public static implicit operator int(LazyLayer layer)
            {
                return layer.Id;
            }

            public static implicit operator string(LazyLayer layer)
            {
                return layer.Name;
            }
        }

        public static class Order
        {
            public const int Underlay = -10;
            public const int UnderHalf = -5;
            public const int Default = 0;
            public const int OverHalf = 5;
            public const int Overlay = 10;
        }
    }
}
