/*
 * Three texture levels with alias names that share their numeric values, and a list of the three
 * primary names.
 */
using System.Collections.Generic;

namespace SharedGui.Helpers
{
    public class Textures
    {
        /// <summary>
        /// Aliases compare equal to their primary value, so ToString on such a value may yield any
        /// name sharing it.
        /// </summary>
        public enum TextureNames
        {
            NoTextures,
            StandardTextures,
            HighResolutionTextures,
            Nothing = NoTextures, ReflectionColor = StandardTextures, ReflectionColorTransparency = HighResolutionTextures, // the names 034's import settings use
            None = NoTextures, Original = StandardTextures, VisualMaterials = StandardTextures, BaseMaterials = HighResolutionTextures, AppearanceAssets = HighResolutionTextures, // 042's import and night tabs
        }

        /// <summary>
        /// Builds a new list on each call.
        /// </summary>
        public static IEnumerable<TextureNames> Get()
        {
            return new List<TextureNames>
            {
                TextureNames.NoTextures,
                TextureNames.StandardTextures,
                TextureNames.HighResolutionTextures
            };
        }
    }
}
