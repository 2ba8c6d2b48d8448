/*
 * Builds the scene materials and textures for exported elements. A MaterialDesc fills its data
 * fields from one of four sources. These are a raster attachment's image file, a Bentley
 * material's settings and maps, the element's line colour with level overrides applied, or a fill
 * colour from material symbology. Each constructor finishes by calling GuidCalculate, so elements
 * that look the same share one material Id. TextureDesc takes its Id from the image's file name.
 * Textures found while reading display parameters go into the current scene at once, but the
 * symbology constructor only stores its texture in m_textureDesc.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using vim;
using Vimexp2 = vim.Vimexp2;
using vimexp;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using amazon.lib;
using ralveto;
using Bentley.ECObjects.Instance;

namespace Evvirel {

    public class TextureDesc : Vimexp2.SceneTexture {
        public TextureDesc(string texture_path) {
            Id = (vimexp.Guid)System.Guid.Empty;
            if (System.IO.File.Exists(texture_path)) {
                path = texture_path;
                // The Id depends only on the file name, so images with the same name in different
                // folders get the same Id. A missing file leaves the empty Guid and no path.
                Id = vimexp.Utils.IntToGUID((uint)System.IO.Path.GetFileName(path).GetHashCode());
            }
        }
    }

    public class MaterialDesc : Vimexp2.SceneMaterial {
        /// <summary>
        /// Raster attachment descriptions that start with this prefix carry the image path after
        /// it, followed by one closing character that the Substring below drops.
        /// </summary>
        private const string raster_desk = "Raster Attachment [";
        public TextureDesc m_textureDesc { get; private set; }
        /// <summary>
        /// Extensions in this set are used as they are. Any other extension is first converted to a
        /// JPG in the temp folder.
        /// </summary>
        private static HashSet<string> supported_format = new HashSet<string> {
            ".jpg", ".jpeg", ".png", ".tiff", ".bmp", ".tga"
        };
        /// <summary>
        /// Returns false when conversion fails, and the caller then keeps the original path.
        /// </summary>
        [DllImport("Evvirel.Bentley.Native.dll", EntryPoint = "ConvertImageFile", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ConvertImageFile([MarshalAs(UnmanagedType.LPWStr)] string imageFilePath, [MarshalAs(UnmanagedType.LPWStr)] string jpgFilePath);
        /// <summary>
        /// Starts true in the display-parameter constructor. It is changed only when
        /// UpdateByDisplayParams reaches the view's level display, so it stays true when material
        /// settings succeed or the level is not found.
        /// </summary>
        public bool isLevelVisible {
            get; private set;
        }
        [DllImport("Evvirel.Bentley.Native.dll", EntryPoint = "CheckMaterial", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CheckMaterial(IntPtr matSymb);
        /// <summary>
        /// Plain light grey (0.8 on each channel) with the given transparency.
        /// </summary>
        public MaterialDesc(double transparency_value) {
            data.diffuse_color = new vim.Vector3() {
                x = 0.8f,
                y = 0.8f,
                z = 0.8f
            };
            data.transparency = (float)transparency_value;

            GuidCalculate();
        }

        /// <summary>
        /// Mesh.SetUpAsPointCloud uses this material. The name is not part of the Id hash, but the
        /// 0.9 glossness is.
        /// </summary>
        public MaterialDesc() {
            data.name = $"test material";
            data.diffuse_color = new vim.Vector3() {
                x = 0.8f,
                y = 0.8f,
                z = 0.8f
            };
            data.glossness = 0.9f;

            GuidCalculate();
        }
        /// <summary>
        /// Returns true when a raster image was applied, or when the material supplied a base
        /// colour or a Diffuse or Pattern map. Otherwise it returns false, including on any
        /// exception, and the caller falls back to UpdateByDisplayParams. Specular, roughness,
        /// transparency and bump values set before a false return stay in data.
        /// </summary>
        private bool TryMatSettinsApply(ElementDisplayParameters displayParams, Element element) {
            bool ret = false;
            try {
                // Set first so that every exit, including the false ones, hashes with unit scale.
                data.scale = new vim.Vector2() {
                    x = 1,
                    y = 1,
                };

                RasterFrameElement rasterFrame = element as RasterFrameElement;

                // For example, "Raster Attachment [C:\img\site.tif]" gives a start of 19 and drops
                // the last character, leaving "C:\img\site.tif". A description no longer than the
                // prefix makes Substring throw, and the catch turns that into false.
                if (rasterFrame != null && element.Description.StartsWith(raster_desk)) {
                    string texturePath = element.Description.Substring(raster_desk.Length,
                        element.Description.Length - raster_desk.Length - 1);

                    if (System.IO.File.Exists(texturePath)) {
                        // ToLower lets ".PNG" match. For example, site.tif becomes site.jpg in the
                        // temp folder, named after the source file.
                        if (!supported_format.Contains(System.IO.Path.GetExtension(texturePath).ToLower())) {
                            var jpgFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                System.IO.Path.GetFileName(System.IO.Path.ChangeExtension(texturePath, ".jpg")));
                            if (!ConvertImageFile(texturePath, jpgFile)) {
                                amazon.lib.Log.Write("Convert {0} to JPG failed", element.Description);
                            } else {
                                texturePath = jpgFile;
                            }
                        }
                        // This path returns at once and skips the material settings. If the file
                        // does not exist, control falls through to the material check below.
                        data.diffuse_color = new vim.Vector3(1, 1, 1);
                        var texture = new TextureDesc(texturePath);
                        data.diffuse_map_id = texture.Id;
                        Export.instance.GetCurrentScene().Add(texture);
                        return true;
                    }
                }

                // With no material attached, the method ends at the final return false.
                if (displayParams.Material != null) {
                    MaterialSettings mst = displayParams.Material.GetSettings();

                    if (mst.HasSpecularColor) {
                        data.specular_color = new vim.Vector3((float)mst.SpecularColor.Red,
                            (float)mst.SpecularColor.Green, (float)mst.SpecularColor.Blue);
                    }


                    if (mst.HasBaseColor) {
                        data.diffuse_color = new vim.Vector3((float)mst.BaseColor.Red,
                            (float)mst.BaseColor.Green, (float)mst.BaseColor.Blue);
                        ret = true;
                    }

                    if (mst.HasFinishScale) {
                        // Finish scale is read as a percentage, so 50 gives a roughness of 0.5.
                        data.roughness = (float)(mst.FinishScale / 100.0);
                    }

                    if (mst.HasTransmitIntensity)
                        data.transparency = (float)mst.TransmitIntensity;

                    // Only enabled maps and enabled layers count. For each slot, the last matching
                    // layer overwrites earlier ones.
                    foreach (MaterialMap mapIt in mst.GetMaps()) {
                        if (!mapIt.IsEnabled)
                            continue;
                        foreach (MaterialMapLayer mapLayerIt in mapIt.GetLayers()) {
                            if (!mapLayerIt.IsEnabled)
                                continue;
                            foreach (DgnDocumentMoniker mapMonikerIt in mapLayerIt.GetImageMapMonikers()) {
                                // A layer file that exists on disk is used directly. Otherwise the
                                // bare file name is looked up with MaterialManager.FindTexture
                                // against the element's DGN file. A null or empty result skips the
                                // layer.
                                var texture_path = System.IO.File.Exists(mapLayerIt.FileName) ? mapLayerIt.FileName :
                                    MaterialManager.FindTexture(System.IO.Path.GetFileName(mapLayerIt.FileName),
                                        element.DgnModel.GetDgnFile());
                                if (!string.IsNullOrEmpty(texture_path)) {
                                    // Diffuse and Pattern maps both fill the diffuse slot and
                                    // count as a material. Bump and Normal share bump_map_id and
                                    // do not set ret. Other map types are ignored.
                                    switch (mapIt.Type) {
                                        case MaterialMap.MapType.Pattern:
                                        case MaterialMap.MapType.Diffuse: {
                                                data.diffuse_color = new vim.Vector3(1, 1, 1);
                                                var texture = new TextureDesc(texture_path);
                                                data.diffuse_map_id = texture.Id;
                                                Export.instance.GetCurrentScene().Add(texture);
                                                ret = true;
                                                break;
                                            }

                                        case MaterialMap.MapType.Bump:
                                        case MaterialMap.MapType.Normal: {
                                                var texture = new TextureDesc(texture_path);
                                                data.bump_map_id = texture.Id;
                                                Export.instance.GetCurrentScene().Add(texture);
                                                break;
                                            }
                                    }
                                }
                            }

                        }
                    }

                    // May still be false when the material had neither a base colour nor a diffuse
                    // map, so the caller's display-parameter colour applies.
                    return ret;//material exists
                }
            } catch (System.Exception e) {

            }
            return false;
        }

        /// <summary>
        /// Only the diffuse map counts here; a bump map alone returns false.
        /// </summary>
        public bool HasTextures() {
            return data.diffuse_map_id != vimexp.Guid.Empty;
        }

        /// <summary>
        /// GetBytes is little-endian on x64, so bytes 0 to 3 are R, G, B and T. For example,
        /// 0x40FF8000 gives bytes 00, 80, FF, 40, which is diffuse (0, 0.502, 1) and transparency
        /// 64/255 ≈ 0.251. Both branches read the bytes the same way.
        /// </summary>
        private void UpdateByDisplayParams(ElementDisplayParameters displayParams, Element element) {

            byte[] bytes = BitConverter.GetBytes(displayParams.LineColorTBGR);
            if (displayParams.IsLineColorTBGR) {
                // T - transparency; B - Blue; G - Green; R - Red
                data.transparency = bytes[3] / 255.0f;
                data.diffuse_color = new vim.Vector3() {
                    x = bytes[0] / 255.0f,
                    y = bytes[1] / 255.0f,
                    z = bytes[2] / 255.0f
                };
            } else {
                data.diffuse_color = new vim.Vector3() {
                    x = bytes[0] / 255.0f,
                    y = bytes[1] / 255.0f,
                    z = bytes[2] / 255.0f
                };
                data.transparency = bytes[3] / 255.0f;
            }

            // A positive display transparency replaces the value taken from the colour's top byte.
            if (displayParams.Transparency > 0)
                data.transparency = (float)displayParams.Transparency;

            // When no level is found the method returns here, before visibility and level
            // overrides are checked.
            LevelHandle level = element.DgnModel.GetFileLevelCache().GetLevel(displayParams.Level);

            if (level == null)
                return;

            bool layerVisible = true;
            // layerVisible starts true, so it stays visible when there is no view info.
            Export.m_view_info?.GetLevelDisplay(ref layerVisible, Export.CurrentModelRef, displayParams.Level);
            isLevelVisible = layerVisible;


            // Level transparency fills in only when nothing earlier set a non-zero value.
            if (data.transparency == 0) {
                data.transparency = (float)level.Transparency;
            }

            // Needs both the level's override flag and the view's level-symbology flag. The
            // override index is looked up in the colour map of the colour's definition file and
            // replaces the diffuse colour.
            if (level.OverrideColorOn && Export.m_view_info != null && Export.m_view_info.ViewFlags.LevelSymbology) {
                RgbColorDef levelColor = level.GetOverrideColor().GetDefinitionFile().GetColorMap().
                    GetColor((int)level.GetOverrideColor().Color);

                data.diffuse_color = new vim.Vector3() {
                    x = levelColor.R / 255.0f,
                    y = levelColor.G / 255.0f,
                    z = levelColor.B / 255.0f
                };
            }
        }

        /// <summary>
        /// Line-type elements skip material settings and always use display parameters.
        /// </summary>
        public MaterialDesc(ElementDisplayParameters displayParams, Element element, bool isElementSpaceType, bool isLineTypeElement = false) {
            isLevelVisible = true;
            if (isLineTypeElement || !TryMatSettinsApply(displayParams, element)) {
                UpdateByDisplayParams(displayParams, element);
            }


            // Space-type elements take the configured room transparency no matter what was set
            // before. GuidCalculate runs afterwards, so the Id includes it.
            if (isElementSpaceType) {
                data.transparency = ralveto.Utils.GlobalConfig.SettingsInstance.RevitRoomTransparency;
            }
            GuidCalculate();
        }

        /// <summary>
        /// Here a raster frame's Description is used directly as a file path, without the prefix
        /// form used above. The texture is kept in m_textureDesc, not added to the scene. Other
        /// elements take the fill colour, and both kinds take transparency from the fill colour's
        /// top byte.
        /// </summary>
        public MaterialDesc(ElementMatSymbology matSymb, Element element) {
            var displayableElement = element as DisplayableElement;

            var matExtension = displayableElement?.GetAsMaterialPropertiesExtension();

            if (matExtension != null) {
                var attachType = matExtension.FindMaterialProjection();
                var attachment = matExtension.FindMaterialAttachment(element.DgnModelRef);
                matExtension.GetMaterialProjectionParameters(attachType, MapUnits.Meters,
                    out var projectParams);
            }

            var rasterFrame = element as RasterFrameElement;

            byte[] bytes = BitConverter.GetBytes(matSymb.FillColor);
            if (rasterFrame != null) {

                if (rasterFrame.Description != null &&
                    System.IO.File.Exists(rasterFrame.Description)) {
                    var texture = new TextureDesc(rasterFrame.Description);
                    data.diffuse_map_id = texture.Id;
                    m_textureDesc = texture;
                }
            } else {
                data.diffuse_color = new vim.Vector3() {
                    x = bytes[0] / 255.0f,
                    y = bytes[1] / 255.0f,
                    z = bytes[2] / 255.0f
                };
            }

            data.transparency = bytes[3] / 255.0f;
            // Unit scale, the same as the display-parameter path.
            data.scale.x = data.scale.y = 1;

            GuidCalculate();
        }

        /// <summary>
        /// Joins the colour, diffuse map, scale, glossness, transparency and bump map into text and
        /// hashes it with vim.Hash.Int, using 0 as the second argument. Materials with equal fields
        /// therefore share an Id, and Mesh.InitSurface merges surfaces on that Id. Name, specular
        /// and roughness are not included. Float text follows the current culture. Any later change
        /// to data needs another call to update Id.
        /// </summary>
        public void GuidCalculate() {
            var sb = new StringBuilder();
            sb.Append(data.diffuse_color.x);
            sb.Append(data.diffuse_color.y);
            sb.Append(data.diffuse_color.z);
            sb.Append(data.diffuse_map_id);
            sb.Append(data.scale.x);
            sb.Append(data.scale.y);
            sb.Append(data.glossness);
            sb.Append(data.transparency);
            sb.Append(data.bump_map_id);
            Id = vimexp.Utils.IntToGUID(vim.Hash.Int(sb.ToString(), 0));
        }
    }


    /// <summary>
    /// Mesh.InitSurface compares m_mat.Id to decide whether adjacent surfaces merge.
    /// </summary>
    class VSurface : SurfaceDef {
        public MaterialDesc m_mat { get; private set; }

        public VSurface(MaterialDesc mat) {
            m_mat = mat;

            SurfaceDef surfDef = new SurfaceDef();

        }
    }
}
