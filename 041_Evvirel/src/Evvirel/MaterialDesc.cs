/*
 * Turns AutoCAD colour sources into scene materials. The sources are an entity's colour method, a
 * layer's colour, a true colour, an ACI index, an RGB vector, a raster image, or a database
 * `Material` with its texture mapper. Each constructor fills `data` first and calls `SetId` last,
 * because the Id is a hash of those fields. Layer colours are read once per layer id and cached
 * statically until `ClearLayerColorCache` is called. `UpdateByExtendedMaterial` also records each
 * material hash in the current scene's textured-material cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    /// <summary>
    /// Carries a colour plus a 0..1 transparency. The transparency stays 0 unless a layer with
    /// alpha transparency supplies it.
    /// </summary>
    public class TColor
    {
        public float m_Transparency;
        public Color m_Color;

        public TColor(Color _color)
        {
            m_Color = _color;
        }

        public TColor(LayerTableRecord layerTableRecord)
        {
            m_Color = layerTableRecord.Color;
            if (layerTableRecord.Transparency.IsByAlpha)
                m_Transparency = (float)(1d - layerTableRecord.Transparency.Alpha / 255d);
        }
    }

    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        public Autodesk.AutoCAD.GraphicsInterface.Mapper m_mapper;
        /// <summary>
        /// Tolerance for treating a float or matrix entry as zero.
        /// </summary>
        private const double sigma = 1e-05;
        /// <summary>
        /// Shared by all instances and keyed by layer `ObjectId`. It grows until
        /// `ClearLayerColorCache` replaces it.
        /// </summary>
        private static Dictionary<ObjectId, TColor> _layerMaterialCache = new Dictionary<ObjectId, TColor>();

        public MaterialDesc()
        {
            SetId(0);
        }

        public MaterialDesc(Entity ent, TColor parentColor)
        {
            UpdateByEntityColorAndParentColor(ent, parentColor);
            SetId(0);
        }

        public MaterialDesc(short index)
        {
            Color aciColor = Color.FromColorIndex(ColorMethod.ByAci, index);
            data.diffuse_color = ToVector3(aciColor.ColorValue);
            SetId(0);
        }

        public MaterialDesc(Vector3d color)
        {
            // Expects 0–255 components, so (255, 128, 0) becomes (1, about 0.502, 0).
            data.diffuse_color = new vim.Vector3 { x = (float)color.X / 255f, y = (float)color.Y / 255f, z = (float)color.Z / 255f };
            SetId(0);
        }

        /// <summary>
        /// Layers are applied in order: first the entity colour, then the override layer's colour
        /// if the entity is ByLayer, then any true colour, and last the entity's own alpha
        /// transparency, so each later step wins.
        /// </summary>
        public MaterialDesc(Entity ent, TColor parentColor, EntityColor? trueColor, ObjectId overrideLayerId)
        {
            UpdateByEntityColorAndParentColor(ent, parentColor);
            // A null entity makes the `?.` yield null, so this branch is skipped.
            if (ent?.Color.IsByLayer == true && overrideLayerId != ObjectId.Null)
            {
                TColor layerColor = GetColorByLayer(ent, overrideLayerId) ?? parentColor;
                data.diffuse_color = ToVector3(layerColor.m_Color.ColorValue);
                if (ent.Transparency.IsByLayer)
                    data.transparency = layerColor.m_Transparency;
            }
            if (trueColor.HasValue)
                UpdateColorByTrueColor(ent, trueColor.Value, overrideLayerId);
            if (ent != null && ent.Transparency.IsByAlpha)
                data.transparency = (float)(1d - ent.Transparency.Alpha / 255d);
            SetId(0);
        }

        /// <summary>
        /// If reading the path throws, the error is logged once and `diffuse_map_id` keeps its
        /// default. The diffuse colour is white so the texture is not tinted, and the negative y
        /// scale mirrors the texture along its second axis.
        /// </summary>
        public MaterialDesc(RasterImage image)
        {
            try
            {
                data.diffuse_map_id = Textures.AddTexture(image.Path);
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteOnce($"By getting Image Path exception occurred: {e}");
            }
            data.diffuse_color = new vim.Vector3 { x = 1f, y = 1f, z = 1f };
            data.scale = new vim.Vector2(1f, -1f);
            SetId(0);
        }

        public static void ClearLayerColorCache()
        {
            // Swaps in a fresh dictionary rather than clearing the old one.
            _layerMaterialCache = new Dictionary<ObjectId, TColor>();
        }

        /// <summary>
        /// Returns null for a null entity or when reading the layer throws. A null layer id means
        /// the entity's own layer. A cache hit skips the transaction, and a miss opens the layer
        /// record read-only and caches its colour.
        /// </summary>
        public static TColor GetColorByLayer(Entity ent, ObjectId layerId)
        {
            if (ent == null)
                return null;

            TColor layerColor = null;
            layerId = layerId == ObjectId.Null ? ent.LayerId : layerId;
            try
            {
                TColor cachedColor;
                if (_layerMaterialCache.TryGetValue(layerId, out cachedColor))
                    return cachedColor;

                using (Transaction tr = ent.Database.TransactionManager.StartTransaction())
                {
                    layerColor = new TColor((LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead));
                    _layerMaterialCache.Add(layerId, layerColor);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteOnce("GetColorByLayer exception occurred: {0}", e);
            }
            return layerColor;
        }

        private static vim.Vector3 ToVector3(System.Drawing.Color color)
        {
            // Maps 0–255 channels to 0..1. For example, R=255, G=0, B=51 gives (1, 0, 0.2).
            return new vim.Vector3 { x = color.R / 255f, y = color.G / 255f, z = color.B / 255f };
        }

        /// <summary>
        /// Handles only ByColor, ByAci and ByLayer; any other method leaves the colour as it was.
        /// Unlike the constructor, ByLayer here copies the layer transparency without checking the
        /// entity's transparency setting.
        /// </summary>
        private void UpdateColorByTrueColor(Entity ent, EntityColor entityColor, ObjectId overrideLayerId)
        {
            switch (entityColor.ColorMethod)
            {
                case ColorMethod.ByColor:
                    data.diffuse_color = new vim.Vector3 { x = entityColor.Red / 255f, y = entityColor.Green / 255f, z = entityColor.Blue / 255f };
                    break;
                case ColorMethod.ByAci:
                    Color aciColor = Color.FromColorIndex(ColorMethod.ByAci, entityColor.ColorIndex);
                    data.diffuse_color = ToVector3(aciColor.ColorValue);
                    break;
                case ColorMethod.ByLayer:
                    TColor layerColor = GetColorByLayer(ent, overrideLayerId);
                    // GetColorByLayer can return null here, and there is no parent colour to fall
                    // back on in this branch, so the current colour is kept.
                    if (layerColor == null)
                        break;
                    data.diffuse_color = ToVector3(layerColor.m_Color.ColorValue);
                    data.transparency = layerColor.m_Transparency;
                    break;
            }
        }

        /// <summary>
        /// With no entity, a parent colour is copied along with its transparency. With neither an
        /// entity nor a parent, nothing changes. ByLayer falls back to the parent when the layer
        /// lookup returns null. Colour methods not listed keep the current colour.
        /// </summary>
        private void UpdateByEntityColorAndParentColor(Entity ent, TColor parentColor)
        {
            if (ent == null && parentColor != null)
            {
                data.diffuse_color = ToVector3(parentColor.m_Color.ColorValue);
                data.transparency = parentColor.m_Transparency;
                return;
            }

            ColorMethod? colorMethod = ent?.Color.ColorMethod;
            if (!colorMethod.HasValue)
                return;

            switch (colorMethod.Value)
            {
                case ColorMethod.ByAci:
                    Color aciColor = Color.FromColorIndex(ColorMethod.ByAci, ent.Color.ColorIndex);
                    data.diffuse_color = ToVector3(aciColor.ColorValue);
                    break;
                case ColorMethod.ByLayer:
                    TColor layerColor = GetColorByLayer(ent, ObjectId.Null) ?? parentColor;
                    data.diffuse_color = ToVector3(layerColor.m_Color.ColorValue);
                    if (ent.Transparency.IsByLayer)
                        data.transparency = layerColor.m_Transparency;
                    break;
                case ColorMethod.ByColor:
                    data.diffuse_color = ToVector3(ent.Color.ColorValue);
                    break;
                case ColorMethod.ByBlock:
                    Color blockColor = Color.FromColorIndex(ColorMethod.ByBlock, ent.Color.ColorIndex);
                    // A ByBlock colour with index 0 takes the enclosing parent's colour when one
                    // is given; otherwise the colour is built from the index.
                    if (ent.Color.ColorIndex == 0 && parentColor != null)
                        blockColor = parentColor.m_Color;
                    data.diffuse_color = ToVector3(blockColor.ColorValue);
                    break;
            }
        }

        /// <summary>
        /// Does nothing without a material id or a current scene. The material is read through the
        /// current document's database, not the entity's database.
        /// </summary>
        public void UpdateByExtendedMaterial(ObjectId matId, Matrix3d textureTransform, ulong hash)
        {
            if (matId == ObjectId.Null || Export.sceneManager.CurrentScene == null)
                return;

            using (Transaction tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Database.TransactionManager.StartTransaction())
            {
                Material material = (Material)tr.GetObject(matId, OpenMode.ForRead);
                data.name = material.Name;
                data.diffuse_map_id = Textures.GetDiffTexture(material);
                data.bump_map_id = Textures.GetBumpTexture(material);
                // A transparency that is already set is kept. Otherwise it is 1 minus the opacity
                // percentage, so 0.75 gives 0.25. Any positive result sets `material_type` to 4.
                if (data.transparency == 0f)
                    data.transparency = 1f - (float)material.Opacity.Percentage;
                if (data.transparency > 0f)
                    data.material_type = 4;
                data.glossness = (float)material.Reflectivity;
                if (material.Diffuse.Color.Method == Autodesk.AutoCAD.GraphicsInterface.Method.Override)
                {
                    data.diffuse_color = new vim.Vector3
                    {
                        x = material.Diffuse.Color.Color.Red / 255f,
                        y = material.Diffuse.Color.Color.Green / 255f,
                        z = material.Diffuse.Color.Color.Blue / 255f
                    };
                }

                var texturedCache = Export.sceneManager.CurrentScene.TexturedMaterialСache;
                // An untextured, opaque material is recorded under its hash with a null value. It
                // returns before `SetId`, so its Id keeps the value from earlier.
                if (data.diffuse_map_id == vimexp.Guid.Empty && Math.Abs(data.transparency) < sigma)
                {
                    if (!texturedCache.ContainsKey(hash))
                        texturedCache.Add(hash, null);
                    return;
                }

                // A textured material with a mapper gets a white diffuse colour. Its placement
                // comes from the combined entity and mapper transform.
                if (data.diffuse_map_id != vimexp.Guid.Empty && material.Diffuse.Map != null && material.Diffuse.Map.Mapper != null)
                {
                    m_mapper = material.Diffuse.Map.Mapper;
                    data.diffuse_color = new vim.Vector3 { x = 1f, y = 1f, z = 1f };
                    DecomposeMatrix(textureTransform * m_mapper.Transform);
                }

                // The hash goes into the Id. Only the first material stored for a given hash is
                // kept in the scene cache.
                SetId(hash);
                if (!texturedCache.ContainsKey(hash))
                    texturedCache.Add(hash, this);
            }
        }

        /// <summary>
        /// Needs a current scene, because its unit scale is applied to the offset. Scale comes from
        /// the lengths of the X and Y axes, and the Z offset is dropped.
        /// </summary>
        public void DecomposeMatrix(Matrix3d tMat)
        {
            data.scale = new vim.Vector2 { x = (float)tMat.CoordinateSystem3d.Xaxis.Length, y = (float)tMat.CoordinateSystem3d.Yaxis.Length };
            Vector3d offset = tMat.Translation;
            offset = new Vector3d(offset.X, offset.Y, 0d);
            offset *= Export.sceneManager.CurrentScene.UnitInfo.Scale;
            data.offset = new vim.Vector2 { x = (float)offset.X, y = (float)offset.Y };
            // An off-diagonal [0,1] entry near zero is read as no rotation, and the method stops
            // there.
            if (Math.Abs(tMat[0, 1]) < sigma)
            {
                data.angle = 0f;
                return;
            }
            // Both [1,0] and [0,0] near zero fix the angle at π/2.
            if (Math.Abs(tMat[1, 0]) < sigma && Math.Abs(tMat[0, 0]) < sigma)
            {
                data.angle = (float)(Math.PI / 2);
                return;
            }
            // For example, [1,0] = 1 and [0,0] = 0 would give -π/2.
            data.angle = -(float)Math.Atan2(tMat[1, 0], tMat[0, 0]);
        }

        /// <summary>
        /// Fields are appended in a fixed order, with `mapperHash` last. Identical field values and
        /// an identical hash therefore always produce the same Id.
        /// </summary>
        public void SetId(ulong mapperHash = 0UL)
        {
            StringBuilder idBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(data.name))
                idBuilder.Append(data.name);
            idBuilder.Append(data.diffuse_color.x);
            idBuilder.Append(data.diffuse_color.y);
            idBuilder.Append(data.diffuse_color.z);
            idBuilder.Append((object)data.diffuse_map_id);
            idBuilder.Append((object)data.bump_map_id);
            idBuilder.Append(data.roughness);
            idBuilder.Append(data.transparency);
            idBuilder.Append(data.offset.x);
            idBuilder.Append(data.offset.y);
            idBuilder.Append(data.scale.x);
            idBuilder.Append(data.scale.y);
            idBuilder.Append(data.angle);
            idBuilder.Append(mapperHash);
            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(idBuilder.ToString(), 0ul), 0ul);
        }
    }
}
