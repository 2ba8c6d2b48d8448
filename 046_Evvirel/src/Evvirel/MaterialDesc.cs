/*
 * Builds an exporter scene material from an Inventor appearance asset, or a plain grey one when no
 * asset is given. The asset constructor first looks up the asset's hash in the scene's material
 * cache and reuses the cached id on a hit. On a miss it walks the asset's values to fill in
 * colour, transparency and tint, then picks gloss and roughness from per-type tables. Finally it
 * computes the id and records it in the cache under the same hash, so later faces and bodies that
 * use the same appearance share one material.
 */
using Inventor;
using System;
using System.Linq;
using vim;
using vimexp;
using Color = Inventor.Color;

namespace Evvirel
{
    /// <summary>
    /// Material types are stored in data.material_type as the enum's integer value, which the
    /// gloss, roughness and bump tables below use as an index.
    /// </summary>
    class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        public enum MaterialType
        {
            GENERIC,
            CERAMIC,
            CONCRETE,
            DECAL,
            GLAZING,
            WOOD,
            MASONRYCMU,
            METAL,
            MIRROR,
            PLASTIC,
            GLASS,
            STONE,
            PAINT,
            WATER,
            UNKNOWN,
            GRASS_LOW,
            GRASS_MID,
            GRASS_HIGH,
            VERT_SPRITE,
            VERT_SPRITE16
        }

        /// <summary>
        /// Tint colour and switch are collected while the asset values are read, and applied to the
        /// diffuse colour only after the loop ends.
        /// </summary>
        Vector3 m_tint;
        bool m_useTint;

        /// <summary>
        /// Fallback material with a mid grey diffuse colour of 0.5 on each channel.
        /// </summary>
        public MaterialDesc()
        {
            data.name = "grey";
            data.diffuse_color = new Vector3
            {
                x = 0.5f,
                y = 0.5f,
                z = 0.5f
            };
            CalculateId();
        }
        public MaterialDesc(Asset asset)
        {
            vimexp.MaterialDesc matData = data;
            matData.diffuse_color.x = 1f;
            matData.diffuse_color.y = 1f;
            matData.diffuse_color.z = 1f;
            // A hash of 0 gets the grey material and returns before the cache is used, so nothing
            // is added to m_mats for it.
            int hash_name = GetAssetHash(asset);
            if (hash_name == 0)
            {
                data.name = "grey";
                data.diffuse_color = new Vector3
                {
                    x = 0.5f,
                    y = 0.5f,
                    z = 0.5f
                };
                CalculateId();
                return;
            }
            try
            {
                vimexp.Guid mat_id = vimexp.Guid.NewGuid();
                // Cache hit: only the existing id is taken over and the constructor returns, so no
                // type, colour, gloss or roughness is computed for this instance.
                if (Export.GetScene().m_mats.TryGetValue(hash_name, out mat_id))
                {
                    Id = mat_id;
                    return;
                }
                // Category is matched case-insensitively; a category containing both words counts
                // as metal, because that test runs first.
                if (asset.CategoryName.ToLower().Contains("metal"))
                {
                    data.material_type = (int)MaterialType.METAL;
                }
                else if (asset.CategoryName.ToLower().Contains("glass"))
                {
                    data.material_type = (int)MaterialType.GLASS;
                }
                data.name = asset.DisplayName;
                // Values are read in the asset's own order, and later values overwrite earlier
                // ones; for example, a generic_transparency float read after the diffuse colour
                // replaces the transparency that the colour's opacity gave.
                foreach (AssetValue val in asset)
                {
                    switch (val.ValueType)
                    {
                        case AssetValueTypeEnum.kAssetValueTypeColor:
                            ColorAssetValue cval = val as ColorAssetValue;
                            AssetTexture t = cval.ConnectedTexture;
                            Color c = cval.Value;

                            if (val.Name == "generic_diffuse")
                            {
                                vimexp.MaterialDesc mt = data;
                                // Channels are scaled from 0 to 255 down to 0 to 1; Red 128 gives
                                // about 0.502.
                                mt.diffuse_color.x = (float)c.Red / 255;
                                mt.diffuse_color.y = (float)c.Green / 255;
                                mt.diffuse_color.z = (float)c.Blue / 255;

                                // Transparency is the inverse of opacity: Opacity 0.25 gives 0.75.
                                data.transparency = 1 - (float)c.Opacity;

                                if (t != null)
                                {
                                    foreach (AssetValue tVal in t)
                                    {
                                        TextureAssetProcessing(tVal, true);
                                    }
                                }
                            }
                            else if (val.Name == "generic_bump_map")
                            {
                                if (t != null)
                                {
                                    foreach (AssetValue tVal in t)
                                    {
                                        TextureAssetProcessing(tVal, false);
                                    }
                                    // The bump amount is looked up only when a bump texture id has
                                    // been set.
                                    if (data.bump_map_id != vimexp.Guid.Empty)
                                    {
                                        SetBumpAmount();
                                    }
                                }
                            }
                            else if (val.Name.ToLower().Contains("tint"))
                            {
                                m_tint.x = (float)c.Red / 255;
                                m_tint.y = (float)c.Green / 255;
                                m_tint.z = (float)c.Blue / 255;
                            }
                            else if (!val.Name.ToLower().Contains("filter_map") &&
                                     !val.Name.ToLower().Contains("metallicpaint_flecks_color") &&
                                     !val.Name.ToLower().Contains("metallicpaint_pearl_color"))
                            {
                                vimexp.MaterialDesc mt = data;
                                mt.diffuse_color.x = (float)c.Red / 255;
                                mt.diffuse_color.y = (float)c.Green / 255;
                                mt.diffuse_color.z = (float)c.Blue / 255;

                                data.transparency = 1 - (float)c.Opacity;
                                // Glass that ends up fully opaque is forced to 0.7 transparency.
                                if (asset.CategoryName.ToLower().Contains("glass") && data.transparency == 0)
                                {
                                    data.transparency = 0.7f;
                                }
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTextureType:
                            TextureAssetValue tval = val as TextureAssetValue;
                            foreach (AssetValue texVal in tval.Value)
                            {
                                TextureAssetProcessing(texVal, true);
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeBoolean:
                            if (val.Name.ToLower().Contains("tint_toggle"))
                            {
                                BooleanAssetValue bval = val as BooleanAssetValue;
                                m_useTint = bval.Value;
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeFloat:
                            float tempFloat = (float)(val as FloatAssetValue).Value;
                            if (val.Name.ToLower() == "generic_transparency")
                            {
                                data.transparency = tempFloat;
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeReference:
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the constructor still goes on to tint, gloss, roughness, id and
                // caching, so a partly read asset is cached as it stands.
                amazon.lib.Log.WriteOnce($"During creating of Material exception occurred: {ex}");
            }
            // The tint multiplies each channel; a diffuse of 0.8 with a tint of 0.5 gives 0.4.
            if (m_useTint)
            {
                data.diffuse_color.x *= m_tint.x;
                data.diffuse_color.y *= m_tint.y;
                data.diffuse_color.z *= m_tint.z;
            }
            SetGlosness();
            SetRoughtness();
            CalculateId();
            // Add throws on a duplicate key; this line is reached only after a cache miss.
            Export.GetScene().m_mats.Add(hash_name, Id);
        }

        void TextureAssetProcessing(AssetValue assetValue, bool isDiffuseType)
        {
        }

        void SetBumpAmount()
        {
            // Indexed by material type; METAL (7) picks 0.5.
            float[] bumAmounts = { 1, 1, 1, 1, 0.2f, 0.5f, 1, 0.5f, 1, 1, 0.5f, 1, 0.6f, 1, 0.5f, 1,
                                   1, 1};
            data.bumpamount = bumAmounts[data.material_type];
        }

        void SetGlosness()
        {
            // METAL (7) picks a gloss of 0.8.
            float[] gloss = { 0.1f, 1, 0, 0.2f, 1, 0.2f, 0.1f, 0.8f, 1, 0.6f, 1, 0.2f, 0.3f, 1, 0.1f, 0.2f,
                                0.2f, 0.2f };
            data.glossness = gloss[data.material_type];
        }

        void SetRoughtness()
        {
            // METAL (7) picks a roughness of 0.1.
            float[] rough = { 1, 0.7f, 1, 0.9f, 0, 0.8f, 0.7f, 0.1f, 0, 0.4f, 0, 0.7f, 0.8f, 0, 1, 1, 1, 1 };
            data.roughness = rough[data.material_type];
        }

        /// <summary>
        /// The key is the string hash of name, display name and value count joined together. If
        /// reading the asset fails, a random hash is returned, so that asset never matches a cached
        /// entry.
        /// </summary>
        public static int GetAssetHash(Asset asset)
        {
            try
            {
                return (asset.Name + asset.DisplayName + asset.Count).GetHashCode();
            }
            catch (Exception)
            {
                return System.Guid.NewGuid().GetHashCode();
            }
        }
    }
}
