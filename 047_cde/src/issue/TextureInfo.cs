/*
 * Pairs a texture source with a background type, reads the texture through that source, and
 * compares two optional instances by texture and type.
 */
using aux;
using UnityEngine;

namespace issue
{
    public struct TextureInfo
    {
        public Texture2D texture => textureObj.texture;
        public ITextureObject textureObj;
        public BackgroundType etype;

        public TextureInfo(ITextureObject textureObj, BackgroundType etype)
        {
            // A null source is only logged; the struct is still built with it.
            if (textureObj == null)
            {
                Debug.LogError("not supported");
            }

            this.textureObj = textureObj;
            this.etype = etype;
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; otherwise both the texture and etype must
        /// match.
        /// </summary>
        public static bool IsTexturesEqual(TextureInfo? a, TextureInfo? b)
        {
            if (a == null && b == null)
                return true;

            if (a != null && b != null)
                return a.Value.texture == b.Value.texture && a.Value.etype == b.Value.etype;

            return false;
        }
    }
}
