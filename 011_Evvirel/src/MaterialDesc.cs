/*
 * Builds scene materials from AutoCAD colour sources: entity colours (ACI, true colour, by layer,
 * by block), layer records, raster images and render materials. Every colour ends up in
 * data.diffuse_color as RGB scaled from 0–255 to 0–1. Transparency is stored as 0–1, where 0 is
 * opaque. Layer colours are read through a transaction once and kept per layer id in a static
 * dictionary until ClearLayerColorCache runs. Each constructor ends with SetId, which hashes the
 * final properties into Id, so any later change to data needs another SetId call to keep Id in
 * step.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Text;
using System;
using System.Linq;
using amazon.lib;
using vib = ralveto;
using System.Drawing;
using Color = Autodesk.AutoCAD.Colors.Color;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

using Evvirel;

namespace Evvirel
{
    using static Evvirel.Textures;

    /// <summary>
    /// Pairs an AutoCAD colour with a transparency in 0–1; transparency stays 0 unless the layer's
    /// transparency is given by alpha.
    /// </summary>
    public class TColor
    {
        public float m_Transparency = 0;
        public Color m_Color;

        public TColor(Color _color)
        {
            m_Color = _color;
        }

        public TColor(LayerTableRecord layerTableRecord)
        {
            m_Color = layerTableRecord.Color;
            // Alpha 255 gives 0 (opaque), alpha 0 gives 1, and alpha 128 gives about 0.498; other
            // transparency methods leave the default 0.
            if (layerTableRecord.Transparency.IsByAlpha)
                m_Transparency = (float)(1.0 - layerTableRecord.Transparency.Alpha / 255.0);

        }
    }

    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        public Mapper m_mapper = null;
        /// <summary>
        /// Tolerance below which transparency and matrix entries are treated as zero.
        /// </summary>
        const double sigma = 1e-5;

        public MaterialDesc()
        {
            SetId();
        }

        public MaterialDesc(Entity ent, TColor parentColor = null)
        {
            UpdateByEntityColorAndParentColor(ent, parentColor);
            SetId();
        }

        public MaterialDesc(short index)
        {
            var entityColor = Color.FromColorIndex(ColorMethod.ByAci, index);
            data.diffuse_color = new vim.Vector3()
            {
                x = entityColor.ColorValue.R / 255.0f,
                y = entityColor.ColorValue.G / 255.0f,
                z = entityColor.ColorValue.B / 255.0f
            };
            SetId();
        }

        /// <summary>
        /// Expects components in 0–255, so (255, 128, 0) becomes (1.0, about 0.502, 0).
        /// </summary>
        public MaterialDesc(Vector3d color)
        {
            data.diffuse_color = new vim.Vector3()
            {
                x = (float)color.X / 255.0f,
                y = (float)color.Y / 255.0f,
                z = (float)color.Z / 255.0f
            };
            SetId();

        }


        /// <summary>
        /// Applies sources in rising priority: the entity's own colour, then the override layer's
        /// colour when the entity is ByLayer, then trueColor, then the entity's alpha transparency.
        /// Each later step overwrites what the earlier ones set.
        /// </summary>
        public MaterialDesc(Entity ent, TColor parentColor, EntityColor? trueColor, ObjectId overrideLayerId)
        {
            UpdateByEntityColorAndParentColor(ent, parentColor);

            // The override layer replaces the entity's own layer only for ByLayer colour, and
            // parentColor is used when that layer cannot be read.
            if (ent?.Color.IsByLayer == true && (overrideLayerId != ObjectId.Null))
            {
                var c = GetColorByLayer(ent, overrideLayerId);
                c = c ?? parentColor;

                data.diffuse_color = new vim.Vector3()
                {
                    x = c.m_Color.ColorValue.R / 255.0f,
                    y = c.m_Color.ColorValue.G / 255.0f,
                    z = c.m_Color.ColorValue.B / 255.0f
                };

                // Layer transparency is taken only when the entity's transparency also follows its
                // layer.
                if (ent.Transparency.IsByLayer)
                {
                    data.transparency = c.m_Transparency;
                }
            }

            if (trueColor.HasValue)
                UpdateColorByTrueColor(ent, trueColor.Value, overrideLayerId);

            if (ent != null && ent.Transparency.IsByAlpha)
                data.transparency = (float)(1.0 - ent.Transparency.Alpha / 255.0);

            SetId();
        }

        public static void ClearLayerColorCache()
        {
            _layerMaterialCache = new Dictionary<ObjectId, TColor>();
        }

        static Dictionary<ObjectId, TColor> _layerMaterialCache = new Dictionary<ObjectId, TColor>();

        /// <summary>
        /// Returns the cached TColor for the layer, reading and caching it on first use. A null
        /// entity gives null, and ObjectId.Null means the entity's own layer. A failed read is
        /// logged once and returns null without caching, so the next call tries again.
        /// </summary>
        public static TColor GetColorByLayer(Entity ent, ObjectId layerId = default)
        {
            if (ent == null)
                return null;

            TColor retVal = null;

            layerId = ((layerId == ObjectId.Null) ? ent.LayerId : layerId);

            try
            {
                TColor cached;
                if (_layerMaterialCache.TryGetValue(layerId, out cached))
                {
                    return cached;
                }

                using (var t = ent.Database.TransactionManager.StartTransaction())
                {
                    retVal = new TColor((LayerTableRecord)t.GetObject(layerId, OpenMode.ForRead));

                    // Dictionary.Add throws on an existing key, but the TryGetValue check above
                    // guarantees the id is new here.
                    _layerMaterialCache.Add(layerId, retVal);
                }
            }
            catch (System.Exception e)
            {
                Log.WriteOnce("GetColorByLayer exception occurred: {0}", e);
            }

            return retVal;
        }

        /// <summary>
        /// Applies an EntityColor override; colour methods other than ByColor, ByAci and ByLayer
        /// leave data unchanged.
        /// </summary>
        private void UpdateColorByTrueColor(Entity ent, EntityColor entityColor, ObjectId overrideLayerId)
        {
            switch (entityColor.ColorMethod)
            {
                case ColorMethod.ByColor:
                    data.diffuse_color = new vim.Vector3()
                    {
                        x = entityColor.Red / 255.0f,
                        y = entityColor.Green / 255.0f,
                        z = entityColor.Blue / 255.0f
                    };
                    break;
                case ColorMethod.ByAci:
                    {
                        // Converts the palette index to RGB through the AutoCAD colour table.
                        var c = Color.FromColorIndex(ColorMethod.ByAci, entityColor.ColorIndex);
                        data.diffuse_color = new vim.Vector3()
                        {
                            x = c.ColorValue.R / 255.0f,
                            y = c.ColorValue.G / 255.0f,
                            z = c.ColorValue.B / 255.0f
                        };
                        break;
                    }
                //layer
                case ColorMethod.ByLayer:
                    // Unlike the other ByLayer paths there is no parent fallback, so a failed
                    // layer lookup keeps the current colour.
                    var layerColor = GetColorByLayer(ent, overrideLayerId);
                    if (layerColor == null)
                        break;
                    data.diffuse_color = new vim.Vector3()
                    {
                        x = layerColor.m_Color.ColorValue.R / 255.0f,
                        y = layerColor.m_Color.ColorValue.G / 255.0f,
                        z = layerColor.m_Color.ColorValue.B / 255.0f
                    };
                    // Here the layer transparency is applied unconditionally, while the
                    // constructor paths first check ent.Transparency.IsByLayer.
                    data.transparency = layerColor.m_Transparency;
                    break;
            }
        }

        /// <summary>
        /// Sets colour from the entity's colour method. With no entity, parentColor supplies both
        /// colour and transparency, and with neither, nothing is set. A ByLayer entity whose layer
        /// cannot be read uses parentColor instead.
        /// </summary>
        private void UpdateByEntityColorAndParentColor(Entity ent, TColor parentColor)
        {
            if (ent == null && parentColor != null)
            {
                data.diffuse_color = new vim.Vector3()
                {
                    x = parentColor.m_Color.ColorValue.R / 255.0f,
                    y = parentColor.m_Color.ColorValue.G / 255.0f,
                    z = parentColor.m_Color.ColorValue.B / 255.0f,
                };
                data.transparency = parentColor.m_Transparency;
                return;
            }

            // ent?.Color.ColorMethod is null when ent is null, which matches no case.
            switch (ent?.Color.ColorMethod)
            {
                case ColorMethod.ByAci:
                    var entColor = Color.FromColorIndex(ColorMethod.ByAci, ent.Color.ColorIndex);
                    data.diffuse_color = new vim.Vector3()
                    {
                        x = entColor.ColorValue.R / 255.0f,
                        y = entColor.ColorValue.G / 255.0f,
                        z = entColor.ColorValue.B / 255.0f
                    };
                    break;
                case ColorMethod.ByLayer:
                    var entLayerColor = GetColorByLayer(ent, ObjectId.Null);
                    entLayerColor = entLayerColor ?? parentColor;

                    data.diffuse_color = new vim.Vector3()
                    {
                        x = entLayerColor.m_Color.ColorValue.R / 255.0f,
                        y = entLayerColor.m_Color.ColorValue.G / 255.0f,
                        z = entLayerColor.m_Color.ColorValue.B / 255.0f,
                    };

                    if (ent.Transparency.IsByLayer)
                    {
                        data.transparency = entLayerColor.m_Transparency;
                    }
                    break;

                case ColorMethod.ByColor:
                    data.diffuse_color = new vim.Vector3()
                    {
                        x = ent.Color.ColorValue.R / 255.0f,
                        y = ent.Color.ColorValue.G / 255.0f,
                        z = ent.Color.ColorValue.B / 255.0f,
                    };
                    break;

                case ColorMethod.ByBlock:
                    var color = Color.FromColorIndex(ColorMethod.ByAci, ent.Color.ColorIndex);
                    // Index 0 takes the colour of the enclosing block through parentColor; without
                    // a parent, the index is looked up like any ACI colour.
                    if (ent.Color.ColorIndex == 0 && parentColor != null)
                        color = parentColor.m_Color;

                    data.diffuse_color = new vim.Vector3()
                    {
                        x = color.ColorValue.R / 255.0f,
                        y = color.ColorValue.G / 255.0f,
                        z = color.ColorValue.B / 255.0f
                    };
                    break;
            }
        }

        /// <summary>
        /// Textured material for a raster image. The map id comes from AddTexture on the image
        /// path, and a failure is logged once and leaves the map unset.
        /// </summary>
        public MaterialDesc(RasterImage image)
        {
            try
            {
                data.diffuse_map_id = AddTexture(image.Path);
            }
            catch (System.Exception e)
            {
                Log.WriteOnce($"By getting Image Path exception occurred: {e}");
            }

            // White diffuse colour, with the V scale negated to flip the image vertically.
            data.diffuse_color = new vim.Vector3() { x = 1.0f, y = 1.0f, z = 1.0f };
            data.scale = new vim.Vector2(1.0f, -1.0f); // IMG is flipped despite common logic

            SetId();
        }

        /// <summary>
        /// Copies name, textures, reflectivity, opacity and an override diffuse colour from the
        /// render material. It then either records hash as having no useful material or stores this
        /// material under hash in the scene's TexturedMaterialСache. Nothing changes when matId is
        /// null or no scene is current. The material is opened from the current document's
        /// database.
        /// </summary>
        public void UpdateByExtendedMaterial(ObjectId matId, Matrix3d textureTransform, ulong hash = 0)
        {
            if (matId == ObjectId.Null || (Export.sceneManager.CurrentScene == null))
                return;

            using (var t = Application.DocumentManager.CurrentDocument.Database.TransactionManager.StartTransaction())
            {
                var material = (Material)t.GetObject(matId, OpenMode.ForRead);

                data.name = material.Name;
                data.diffuse_map_id = GetDiffTexture(material);
                data.bump_map_id = GetBumpTexture(material);

                // Opacity only fills a transparency that earlier colour steps left at 0; for
                // example, opacity 0.75 gives 0.25.
                if (data.transparency == 0)
                {
                    data.transparency = 1.0f - (float)material.Opacity.Percentage;
                }

                if (data.transparency > 0.0f)
                {
                    data.material_type = 4;
                }

                data.glossness = (float)material.Reflectivity;

                if (material.Diffuse.Color.Method == Method.Override)
                {
                    data.diffuse_color = new vim.Vector3()
                    {
                        x = material.Diffuse.Color.Color.Red / 255.0f,
                        y = material.Diffuse.Color.Color.Green / 255.0f,
                        z = material.Diffuse.Color.Color.Blue / 255.0f
                    };
                }

                // Found a few useless materials.
                if (data.diffuse_map_id == vimexp.Guid.Empty && Math.Abs(data.transparency) < sigma)
                {
                    // With neither a diffuse map nor transparency, the hash is cached with null
                    // and the method returns before SetId, so Id keeps its value from
                    // construction.
                    if (!Export.sceneManager.CurrentScene.TexturedMaterialСache.ContainsKey(hash))
                    {
                        Export.sceneManager.CurrentScene.TexturedMaterialСache.Add(hash, null);
                    }
                    return;
                }

                if (data.diffuse_map_id != vimexp.Guid.Empty &&
                    material.Diffuse.Map != null &&
                    material.Diffuse.Map.Mapper != null)
                {
                    m_mapper = material.Diffuse.Map.Mapper;

                    data.diffuse_color = new vim.Vector3() { x = 1.0f, y = 1.0f, z = 1.0f };

                    // Combines the caller's texture transform with the mapper's transform before
                    // splitting the result into scale, offset and angle.
                    DecomposeMatrix(textureTransform * (Matrix3d)m_mapper.Transform);
                }

                SetId(hash);

                // The first material stored for a hash wins; later ones with the same hash are not
                // added.
                if (!Export.sceneManager.CurrentScene.TexturedMaterialСache.ContainsKey(hash))
                {
                    Export.sceneManager.CurrentScene.TexturedMaterialСache.Add(hash, this);
                }
            }
        }

        /// <summary>
        /// Splits a texture transform into scale (lengths of the X and Y axes), offset (translation
        /// with Z dropped, times the scene's unit scale) and rotation angle. For a pure 30°
        /// rotation, [0,0]=cos30, [1,0]=sin30 and [0,1]=-sin30, so the last branch gives
        /// -atan2(0.5, 0.866) ≈ -0.524 rad.
        /// </summary>
        public void DecomposeMatrix(Matrix3d tMat)
        {
            data.scale = new vim.Vector2() { x = (float)tMat.CoordinateSystem3d.Xaxis.Length, y = (float)tMat.CoordinateSystem3d.Yaxis.Length };

            Vector3d trans = tMat.Translation;
            trans = new Vector3d(trans.X, trans.Y, 0);

            // Needs a current scene; UpdateByExtendedMaterial checks for one before calling, and
            // any other caller must too.
            trans *= Export.sceneManager.CurrentScene.UnitInfo.Scale;

            data.offset = new vim.Vector2() { x = (float)(trans.X), y = (float)(trans.Y) };

            // A near-zero [0,1] entry is read as no rotation.
            if (Math.Abs(tMat[0, 1]) < sigma)
            {
                data.angle = 0.0f;
            }
            else if (Math.Abs(tMat[1, 0]) < sigma && Math.Abs(tMat[0, 0]) < sigma)
            {
                // Both [1,0] and [0,0] near zero is taken as a quarter turn.
                data.angle = (float)(0.5 * Math.PI);
            }
            else
            {
                data.angle = -(float)Math.Atan2(tMat[1, 0], tMat[0, 0]);
            }
        }

        /// <summary>
        /// Builds Id from a string of the name, colour, maps, roughness, transparency, offset,
        /// scale, angle and mapperHash, hashed to a long and turned into a GUID. Materials with
        /// equal properties and equal mapperHash therefore share an Id.
        /// </summary>
        public void SetId(ulong mapperHash = 0)
        {
            var sb = new StringBuilder();

            if (!string.IsNullOrEmpty(data.name))
            {
                sb.Append(data.name);
            }

            sb.Append(data.diffuse_color.x);
            sb.Append(data.diffuse_color.y);
            sb.Append(data.diffuse_color.z);
            sb.Append(data.diffuse_map_id);
            sb.Append(data.bump_map_id);
            sb.Append(data.roughness);
            sb.Append(data.transparency);
            sb.Append(data.offset.x);
            sb.Append(data.offset.y);
            sb.Append(data.scale.x);
            sb.Append(data.scale.y);
            sb.Append(data.angle);
            sb.Append(mapperHash);

            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(sb.ToString(), 0), 0);
        }
    }
}
