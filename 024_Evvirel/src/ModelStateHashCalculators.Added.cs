using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Internal.ApiImplementation;

namespace Evvirel
{
    // Written for the build: the parts of ModelStateHashCalculators its callers use that are not in
    // the tree: the path test of the appearance hash and AppearanceOverrideItem's constructors.
    public static partial class ModelStateHashCalculators
    {
        /// <summary>True when one index path is a prefix of the other (the item lies in that link,
        /// or the link lies under the item).</summary>
        public static bool SharesSameSubpath(this IReadOnlyList<int> a, IReadOnlyList<int> b)
        {
            if (a == null || b == null) return false;
            int n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        public unsafe partial struct AppearanceOverrideItem
        {
            /// <summary>An override of the runtime appearance (Document overrides).</summary>
            public AppearanceOverrideItem(MaterialOverride o, IEnumerable<int> path)
                : this(path.ToArray(), o.Color, o.Transparency) { }

            /// <summary>An override a saved viewpoint holds, with its native index path.</summary>
            public AppearanceOverrideItem(LcOpMaterialOverride o, LcUInt32Vector path)
                : this(path.ToArray().Select(i => (int)i).ToArray(), o.HasColor ? o.Color : null, o.HasTransparency ? o.Transparency : (double?)null) { }

            /// <summary>Bytes 0-2: the colour (flag 1); byte 3: the transparency (flag 2).</summary>
            AppearanceOverrideItem(int[] path, Color color, double? transparency)
            {
                _path = path;
                _appearanceFlags = 0;
                fixed (byte* a = _appearance)
                {
                    if (color != null)
                    {
                        var rgb = color.ToByteRGB();
                        a[0] = rgb[0]; a[1] = rgb[1]; a[2] = rgb[2];
                        _appearanceFlags |= 1;
                    }
                    if (transparency.HasValue)
                    {
                        a[3] = (byte)Math.Round(Math.Max(0, Math.Min(1, transparency.Value)) * 255);
                        _appearanceFlags |= 2;
                    }
                }
            }
        }
    }
}
