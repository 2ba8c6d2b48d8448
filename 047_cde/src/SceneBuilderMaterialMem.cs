/*
 * Holds the Unity materials for one material definition of a CAD part, one slot per shader
 * category, plus a use count and the indices of its main and bump textures in the part's texture
 * array. CreateAll reads Material3Def records from the part's file-mapped storage, adjusts each
 * one and passes it to NewMaterialMem. NewMaterialMem shares one MaterialMem across identical
 * texture-less definitions through SceneBuilder.THIS.materialsMerged. Use and UnUse must pair up,
 * since Update only unbinds textures and frees unused texture data when the count is back at zero.
 * Most per-texture calls forward to the main (slot 0) and bump (slot 1) TextureMem of the same
 * part.
 */
using System;
using Unity.Burst;
using UnityEngine;
using Material3Def = vim.Material3Def;
using ralveto.ProjectExtensions.CadParts;

public sealed partial class SceneBuilder
{

    public class MaterialMem
    {
        public ralveto.ShaderType shaderType;
        /// <summary>
        /// One material per ShaderCategory value; a slot stays null when the builder returns
        /// nothing for that category.
        /// </summary>
        private Material[] instance = new Material[3];
        /// <summary>
        /// Raised by Use and lowered by UnUse; a shared, merged MaterialMem counts every user.
        /// </summary>
        internal int useCounter = 0;
        /// <summary>
        /// Last strategy tick seen by MemCheckFrustum, so the frustum check runs at most once per
        /// tick.
        /// </summary>
        private int strategy_tick = 0;
        public int uniqueIndex = 0;
        /// <summary>
        /// True while Update has texture instances bound into the materials.
        /// </summary>
        internal bool texturesAssigned = false;
        /// <summary>
        /// Index into cadPart.textures; -1 or any out-of-range value means no texture.
        /// </summary>
        internal int mainTextureIndx = -1;
        internal int bumpTextureIndx = -1;
        /// <summary>
        /// Texture color times diffuse color, with alpha scaled by opacity; set in the constructor.
        /// </summary>
        public Color32 duffuseColor32;

        private static int _SIZEOF = 0;
        /// <summary>
        /// Counters shared by all instances: globalUniqueIndex numbers each new material, and
        /// globalCount counts every NewMaterialMem request, merged hits included.
        /// </summary>
        public static int globalUniqueIndex = 0;
        public static int globalCount = 0;
        private const int texturesCount = 2;

        public static int SIZEOF
        {
            get
            {
                // Computed once and cached: 7 ints, 7 floats and one byte give 57 bytes.
                if (_SIZEOF == 0)
                {
                    _SIZEOF = sizeof(int)
                            + sizeof(int)
                            + sizeof(int)
                            + sizeof(Single)
                            + sizeof(Single)
                            + sizeof(Single)
                            + sizeof(Single)
                            + sizeof(int)
                            + sizeof(Single)
                            + sizeof(int)
                            + sizeof(int)
                            + sizeof(Single)
                            + sizeof(Single)
                            + sizeof(int)
                            + sizeof(byte)
                        ;
                }
                return _SIZEOF;
            }
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Material Instance(ralveto.MaterialBuilder.ShaderCategory category)
        {
            // The category's integer value indexes the three slots. A missing variant falls back
            // to slot 0, which may itself be null.
            Material M = instance[(int)category];
            if (M == null) { M = instance[0]; }
            return M;
        }
        private TextureMem mainTextureMem(CadPart cadPart)
        {
            if (mainTextureIndx >= 0 && mainTextureIndx < cadPart.textures.Length)
            {
                return cadPart.textures[mainTextureIndx];
            }
            return null;
        }
        private TextureMem bumpTextureMem(CadPart cadPart)
        {
            if (bumpTextureIndx >= 0 && bumpTextureIndx < cadPart.textures.Length)
            {
                return cadPart.textures[bumpTextureIndx];
            }
            return null;
        }
        private TextureMem textureMem(CadPart cadPart, int indx)
        {
            // Slot 0 is the main texture and slot 1 the bump texture; the two-step loops below
            // visit both.
            switch (indx)
            {
                case 0: return mainTextureMem(cadPart);
                case 1: return bumpTextureMem(cadPart);
                default: return null;
            }
        }
        public void delete()
        {
            if (instance != null)
            {
                for (int indx = 0; indx < instance.Length; indx++)
                {
                    var mat = instance[indx];
                    if (mat != null)
                    {
                        // The slot is cleared before the destroy notification and Object.Destroy,
                        // so the material is no longer reachable from here afterwards.
                        instance[indx] = null;
                        SceneBuilder.sendUnityMaterialDestroyed(mat);
                        UnityEngine.Object.Destroy(mat);
                    }
                }
            }
        }
        public bool ExistTextureGC(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                // Reports a texture nobody uses that still holds a buffer or an instance, one that
                // could be freed.
                if (tx != null && tx.useCounter == 0 && (tx.buffer != null || tx.InstanceCreated)) { return true; }
            }
            return false;
        }
        public void MemCheckFrustum(CadPart cadPart)
        {
            if (strategy_tick != SceneBuilder.THIS.strategy.cur_tick)
            {
                strategy_tick = SceneBuilder.THIS.strategy.cur_tick;
                for (int i = 0; i < 2; i++)
                {
                    var tx = textureMem(cadPart, i);
                    if (tx != null) { tx.MemCheckFrustum(); }
                }
            }
        }
        public void MemCheckGC(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null) { tx.MemCheckGC(); }
            }
        }
        public void ClearStrategyTick(CadPart cadPart)
        {
            strategy_tick = 0;
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null) { tx.ClearStrategyTick(); }
            }
        }
        public void UnUse(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null) { tx.UnUse(); }
            }
            // Textures are released before this count drops, the reverse of Use, which counts
            // first.
            useCounter--;
        }
        public void Use(CadPart cadPart)
        {
            useCounter++;
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null) { tx.Use(); }
            }
        }
        public bool Load(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                // Stops at the first failing texture, so the bump texture is not loaded when the
                // main one fails.
                if (tx != null && tx.Load(cadPart) == false ) { return false; }
            }
            return true;
        }
        public void SkipLoad(CadPart cadPart, bool asError)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null) { tx.SkipLoad(cadPart, asError); }
            }
        }
        public bool UpdateTextures(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null && tx.Update(cadPart) == false ) { return false; }
            }
            return true;
        }

        public void deleteTextures(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null) { tx.delete(cadPart); }
            }
        }
        public bool ExistNativeCreating(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null && tx.IsNativeCreating()) { return true; }
            }
            return false;
        }
        public bool ExistNativeCreated(CadPart cadPart)
        {
            for (int i = 0; i < 2; i++)
            {
                var tx = textureMem(cadPart, i);
                if (tx != null && tx.IsNativeCreated()) { return true; }
            }
            return false;
        }

        public void Update(CadPart cadPart, bool load)
        {

            if (load)
            {
                // Binds existing texture instances to every material variant once. The flag is set
                // even when neither instance exists yet, so later load calls do nothing until an
                // unload pass clears it.
                if (texturesAssigned == false)
                {
                    if (useCounter == 0)
                    {
                        // This is only logged; binding still goes ahead with a zero use count.
                        amazon.lib.Log.Write("OOPS: Update material useCounter == 0");
                    }
                    for (int indx = 0; indx < instance.Length; indx++)
                    {
                        var mat = instance[indx];
                        if (mat != null)
                        {
                            var mtm = mainTextureMem(cadPart);
                            if (mtm != null && mtm.InstanceCreated)
                            {
                                mat.mainTexture = mtm.Instance;
                            }

                            var btm = bumpTextureMem(cadPart);
                            if (btm != null && btm.InstanceCreated)
                            {
                                mat.SetTexture(SceneBuilder.BumpMapPropertyId, btm.Instance);
                            }
                        }
                    }
                    texturesAssigned = true;
                }
            }
            else
            {
                // Unbinding happens only when no user is left; while users remain, an unload call
                // does nothing.
                if (useCounter == 0)
                {
                    if (texturesAssigned == true)
                    {

                        for (int indx = 0; indx < instance.Length; indx++)
                        {
                            var mat = instance[indx];
                            if (mat != null)
                            {
                                var mtm = mainTextureMem(cadPart);
                                if (mtm != null && mtm.InstanceCreated)
                                {
                                    mat.mainTexture = null;
                                }

                                var btm = bumpTextureMem(cadPart);
                                if (btm != null && btm.InstanceCreated)
                                {
                                    mat.SetTexture(SceneBuilder.BumpMapPropertyId, null);
                                }
                            }

                        }
                        texturesAssigned = false;
                    }
                    // After unbinding, each texture gets the chance to drop data nobody uses.
                    for (int indx = 0; indx < 2; indx++)
                    {
                        var tx = textureMem(cadPart, indx);
                        if (tx != null)
                        {
                            tx.RemoveUnUsed();
                        }
                    }
                }
            }
        }

        private static byte quantize(float f)
        {
            // Maps 0..1 to 0..255 with rounding: 0.5 gives 128 and 1 gives 255.
            return (byte)(f * 255 + 0.5f);
        }

        /// <summary>
        /// Scratch buffer for def_hash, reused by every call, so two calls must not run at the same
        /// time; its 18 bytes match the 18 fields written.
        /// </summary>
        private static byte[] def_hash_array = new byte[18];

        private static unsafe UInt64 def_hash(Material3Def def, UnityEngine.Color diffuseColor)
        {
            // Textured definitions return 0, which NewMaterialMem reads as never share.
            if (def.diffuseMap_index >= 0 || def.normalMap_index >= 0)
            {
                return 0UL;
            }
            int dx = 0;
            // Type and flags keep only their low 8 bits, and colors and scalars are quantized.
            // Definitions that differ by less than one step therefore hash alike and end up
            // sharing one material.
            def_hash_array[dx++] = (byte)def.materialType;
            def_hash_array[dx++] = (byte)def.flags;
            def_hash_array[dx++] = quantize(def.diffuse.r);
            def_hash_array[dx++] = quantize(def.diffuse.g);
            def_hash_array[dx++] = quantize(def.diffuse.b);
            def_hash_array[dx++] = quantize(def.transparency);
            def_hash_array[dx++] = quantize(def.specular.r);
            def_hash_array[dx++] = quantize(def.specular.g);
            def_hash_array[dx++] = quantize(def.specular.b);
            def_hash_array[dx++] = quantize(def.specular.a);
            def_hash_array[dx++] = quantize(def.glossness);
            def_hash_array[dx++] = quantize(def.alphaTestValue);
            def_hash_array[dx++] = quantize(def.angle);
            def_hash_array[dx++] = quantize(def.emission);
            def_hash_array[dx++] = quantize(diffuseColor.r);
            def_hash_array[dx++] = quantize(diffuseColor.g);
            def_hash_array[dx++] = quantize(diffuseColor.b);
            def_hash_array[dx++] = quantize(diffuseColor.a);

            return vim.Hash.Long(def_hash_array, 0 );
        }

        internal static void FlipCullMode(ref Material3Def def)
        {
            // Mirrored geometry has reversed winding, so Front and Back swap; None needs no
            // change.
            if (def.CullMode == Material3Def.Cull.None) { return; }
            Material3Def.Cull newCull = def.CullMode == Material3Def.Cull.Front ? Material3Def.Cull.Back : Material3Def.Cull.Front;
            // Clears the cull bits, then writes the new mode shifted into place and masked to that
            // field.
            def.flags &= (~Material3Def.FlagMaskCull);
            def.flags |= (Material3Def.FlagMaskCull & ((int)newCull) << Material3Def.FlagShiftCull);
        }
        private MaterialMem(Material3Def def, UnityEngine.Color textureColor, Int32 indx)
        {
            uniqueIndex = indx;

            mainTextureIndx = def.diffuseMap_index;
            bumpTextureIndx = def.normalMap_index;

            // The first match wins: marker, eraser, flag bit 1 (Specular), flag bit 2 (AlphaTest),
            // a bump texture, then Default. Emission above 1 then overrides any of these with
            // SelfIluminated.
            shaderType = def.materialType == (int)Material3Def.MaterialType.kMaterialTypeMarker ? ralveto.ShaderType.Marker
                                                                : def.materialType == (int)Material3Def.MaterialType.kMaterialTypeEraser ? ralveto.ShaderType.Eraser
                                                                : (def.flags & 1) == 1 ? ralveto.ShaderType.Specular
                                                                : (def.flags & 2) == 2 ? ralveto.ShaderType.AlphaTest
                                                                : bumpTextureIndx >= 0 ? ralveto.ShaderType.BumpedSpecular
                                                                : ralveto.ShaderType.Default;

            if (def.emission > 1) { shaderType = ralveto.ShaderType.SelfIluminated; }

            // For example, texture red 0.5 with diffuse red 0.8 gives 0.4, and transparency 0.25
            // turns texture alpha 1 into 0.75.
            var c = new UnityEngine.Color(textureColor.r * def.diffuse.r, textureColor.g * def.diffuse.g, textureColor.b * def.diffuse.b, textureColor.a * (1.0f - def.transparency));
            duffuseColor32 = c;

            UnityEngine.Color c2;
            // With a main texture, the material color is the plain diffuse and opacity. Without
            // one, it is the combined color, converted back from Color32 and so rounded to 1/255
            // steps.
            if (mainTextureIndx >= 0)
            {
                c2 = new UnityEngine.Color(def.diffuse.r, def.diffuse.g, def.diffuse.b, (1.0f - def.transparency));
            }
            else
            {
                c2 = duffuseColor32;
            }

            // The bias range is used as a magnitude. The value is drawn per material from
            // UnityEngine.Random, which CreateAll seeds when the range is positive.
            float zBiasRange = ralveto.Utils.GlobalConfig.SettingsInstance.ZBiasRange;
            if( zBiasRange < 0)
            {
                zBiasRange = -zBiasRange;
            }
            // random redistrate z every time
            var ZBias = UnityEngine.Random.Range(-zBiasRange, zBiasRange);

            // Each category gets its own material with the same properties; a null result leaves
            // that slot empty and skips the created notification.
            for (int i = 0; i < instance.Length; i++)
            {
                var mat = ralveto.MaterialBuilder.Instance.Build(shaderType, (ralveto.MaterialBuilder.ShaderCategory)i);
                if (mat != null)
                {
                    mat.setMaterialType(def.materialType);
                    mat.color = c2;
                    mat.SetColor(SceneBuilder.ColorCodingPropertyId, SceneBuilder.Color_None);
                    mat.SetColor(SceneBuilder.SpecColorPropertyId, def.specular.toUnity2());
                    mat.SetFloat(SceneBuilder.ShininessPropertyId, 0.8f);
                    mat.SetFloat(SceneBuilder.GlossnessPropertyId, def.glossness);
                    mat.SetFloat(SceneBuilder.EmissionPropertyId, def.emission);
                    mat.SetFloat(SceneBuilder.AnglePropertyId, def.angle);

                    mat.SetVector(SceneBuilder.OffsetScalePropertyId, new Vector4(def.offset.x, def.offset.y, def.scale.x, def.scale.y));

                    if (shaderType == ralveto.ShaderType.BumpedSpecular)
                    {
                        mat.SetFloat(SceneBuilder.BumpAmountPropertyId, def.bumpAmount);
                    }

                    // Only these three shader types take the random z bias; AlphaTest takes the
                    // cutoff instead.
                    if (shaderType == ralveto.ShaderType.BumpedSpecular || shaderType == ralveto.ShaderType.Specular || shaderType == ralveto.ShaderType.Default)
                    {
                        mat.SetFloat(SceneBuilder.ZBiasPropertyId, ZBias);
                    }

                    if (shaderType == ralveto.ShaderType.AlphaTest)
                    {
                        mat.SetFloat(SceneBuilder.CutoffPropertyId, def.alphaTestValue);
                    }

                    // The cull mode's integer value goes into the double-sided property.
                    mat.SetInt(SceneBuilder.DoubleSidedPropertyId, (int)def.CullMode);
                    instance[i] = mat;

                    SceneBuilder.sendUnityMaterialCreated(mat);
                }
            }
        }

        private static MaterialMem NewMaterialMem(Material3Def def, UnityEngine.Color textureColor)
        {
            // Counted before any sharing decision, so this counts requests, not distinct
            // materials.
            MaterialMem.globalCount++;
            var hash = MaterialMem.def_hash(def, textureColor);
            if (hash == 0UL)
            {
                return new MaterialMem(def, textureColor, MaterialMem.globalUniqueIndex++);
            }

            MaterialMem oldMatMat;

            // An identical texture-less definition seen before gets the same shared MaterialMem
            // back, and its use count and materials then serve every part that receives it.
            if (SceneBuilder.THIS.materialsMerged.TryGetValue(hash, out oldMatMat))
            {
                return oldMatMat;
            }

            var newMatMat = new MaterialMem(def, textureColor, MaterialMem.globalUniqueIndex++);

            SceneBuilder.THIS.materialsMerged.Add(hash, newMatMat);

            return newMatMat;
        }

        public MaterialMem() { }

        public unsafe static MaterialMem[] CreateAll(CadPart cadPart, bool mirrored)
        {
            // Read once per call; when off, textures are stripped below from all but marker and
            // eraser materials.
            var enableTextures = SettingsServiceBase.Instance.CurrentSettings.EnableTexturesIn3D.Value;

            var textures = cadPart.textures;
            var storages = cadPart.sceneDef.materials;
            // The array is sized by getStorageItemsCount and filled in storage order, so that
            // count must equal the sum of items_count over the storages.
            var count = cadPart.getStorageItemsCount(storages);
            var materials = new MaterialMem[count];

            if (count > 0)
            {

                if( ralveto.Utils.GlobalConfig.SettingsInstance.ZBiasRange > 0.0f)
                {
                    // Seeding from the hash of the document name makes the per-material z bias
                    // repeat for the same part and the same material order.
                    UnityEngine.Random.InitState((int)vim.Hash.Int(ralveto.DocumentExtensions.Name((ralveto.Project.Document)cadPart.prj_cad_part) , 0));
                }

                int indx = 0;
                foreach (var storage in storages)
                {
                    string fileName = cadPart.getEntryFullFileName(storage.blob_index);
                    var fm = SceneBuilder.THIS.fileMapManager.Use(fileName);

                    var def = new Material3Def();
                    // Each record is one Material3Def of its marshaled size. It is read at
                    // storage.offset plus i times that size into the stack copy def, overwriting
                    // def whole each time.
                    System.Int32 def_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Material3Def));
                    for (int i = 0; i < storage.items_count; i++)
                    {
                        fm.Read(storage.offset + i * def_size,
                                new IntPtr(&def),
                                def_size);

                        if (mirrored) { FlipCullMode(ref def); }
                        var textureColor = new UnityEngine.Color(1, 1, 1, 1);

                        // Texture color defaults to white and comes from the main texture's def
                        // when its index is in range. It is taken before textures are stripped, so
                        // it still tints the color even with textures off.
                        var indxMainTexture = def.diffuseMap_index;
                        if (indxMainTexture >= 0 && indxMainTexture < textures.Length)
                        {
                            var color = textures[indxMainTexture].def.color;
                            textureColor = new UnityEngine.Color(color.r, color.g, color.b, color.a);
                        }
                        if (enableTextures == false && def.materialType != (int)Material3Def.MaterialType.kMaterialTypeMarker && def.materialType != (int)Material3Def.MaterialType.kMaterialTypeEraser)
                        {
                            // Clearing both indices also makes def_hash non-zero, so stripped
                            // materials can be merged.
                            def.diffuseMap_index = -1;
                            def.normalMap_index = -1;
                        }

                        materials[indx] = MaterialMem.NewMaterialMem(def, textureColor);
                        indx++;
                    }

                    fm.UnUse();
                }
            }
            return materials;
        }

        public void CreatePointCloid()
        {
            // Point clouds use no textures and the PointCloud shader; unlike the constructor, this
            // sets no properties and sends no created notification.
            this.mainTextureIndx = -1;
            this.bumpTextureIndx = -1;

            this.shaderType = ralveto.ShaderType.PointCloud;

            for (int i = 0; i < instance.Length; i++)
            {
                var mat = ralveto.MaterialBuilder.Instance.Build(this.shaderType, (ralveto.MaterialBuilder.ShaderCategory)i);
                instance[i] = mat;
            }
        }

    }

}
