/*
 * Builds scene material records from Revit data: a bare diffuse texture, a Revit Material's color,
 * a filter's override graphics, a render MaterialNode with its appearance asset, or a texture file
 * path. The MaterialNode constructor is the main path. It keys the material by a hash string and
 * returns early when the scene already reports that Id, reads the node's color and transparency,
 * and resolves an appearance asset. It then walks the asset's property tree recursively and
 * finally applies tint, world offset, decal and per-type table values. During the walk a stack of
 * parent property names decides whether a bitmap, scale or color belongs to the diffuse or the
 * bump slot, and tint, decal and bump-scale fields collect values that the constructor reads after
 * the walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Image = System.Drawing.Image;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Guid = vimexp.Guid;
using Revit = Autodesk.Revit;

namespace GarveNia
{
    /// <summary>
    /// Each constructor fills the inherited data record; the private fields below are scratch state
    /// filled while walking an appearance asset and read at the end of the MaterialNode
    /// constructor.
    /// </summary>
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
		/// <summary>
		/// Tint color read from common_Tint_color; it stays null until that property is parsed, and
		/// the tint toggle picks it up if the toggle is seen later.
		/// </summary>
		private XYZ _tempTintColor;
		/// <summary>
		/// Names of the reference or connected-property parents currently being walked; pushes and
		/// pops are paired, and the top entry decides diffuse versus bump routing.
		/// </summary>
		private readonly Stack<string> _assetProp = new Stack<string>();
		private bool _useTint;
		/// <summary>
		/// Starts white; ParseArray4dProperty replaces it only while it is still white and tint is
		/// on, so the first tint color applied wins.
		/// </summary>
		private XYZ _tintColor = new XYZ(1, 1, 1);
		private XYZ _hardwoodTintColor = new XYZ(1, 1, 1);
		private bool _useWorldOffset;
		/// <summary>
		/// Decal corners keyed by corner name; only the first value for each name is kept, and the
		/// constructor converts them to scale and offset once all four are present.
		/// </summary>
		private Dictionary<string, vim.Vector2> _decal = new Dictionary<string, vim.Vector2>();
		/// <summary>
		/// Bump texture scale from texture_RealWorldScale*; it becomes the material scale when no
		/// diffuse texture_RealWorldScaleX was seen.
		/// </summary>
		private double _bumpScaleX = 1.0;
		private double _bumpScaleY = 1.0;
		public ElementFilter Filter;
		private bool _hardwoodTintEnabled;
		private const string KeyGenericDiffuse = "generic_diffuse";
		private const string KeyWallPaintColor = "wallpaint_color";
		private const string KeyPlasticVinylColor = "plasticvinyl_color";
		private bool _isDiffuseScaleUse;
		private const string KeyCommonTintColor = "common_Tint_color";
		private const string KeyHardwoodTintColor = "hardwood_tint_color";
		public int priority = 255;
		/// <summary>
		/// Texture-only material: white diffuse so the texture is not tinted, and unit scale; it is
		/// registered with the current scene.
		/// </summary>
		public MaterialDesc(Guid diffTextureId)
		{
            // Each constructor reads the scene stopwatch on entry and adds the elapsed
            // milliseconds to stats.timings.mats on exit.
            var sw = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            data.diffuse_color = new vim.Vector3 { x = 1, y = 1, z = 1 };
			data.diffuse_map_id = diffTextureId;
			data.scale = new vim.Vector2 { x = 1, y = 1 };
            CalculateId();
            DocumentStack.GetCurrentScene().Add(this);
            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - sw;
    }
        public MaterialDesc(Material revMat)
		{
            var sw = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
			// Revit color bytes 0–255 become 0–1 floats, e.g. Red 128 gives 128/255 ≈ 0.502.
			data.diffuse_color = new vim.Vector3{x = (float) revMat.Color.Red /255, y = (float) revMat.Color.Green / 255, z = (float) revMat.Color.Blue / 255 };
			CalculateId();
			DocumentStack.GetCurrentScene().Add(this);
            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - sw;
        }

        public void RecalculateId()
        {
	        // Id is cleared before CalculateId runs, so the new Id is derived again from the
	        // current data instead of keeping the old value.
	        Id = Guid.Empty;
	        CalculateId();
        }
        public MaterialDesc(float transparency, Color color = null )
        {
            // Delegates to the scene's CreateMaterial with a fixed name; a null color is passed on
            // as a null Vector3 rather than converted.
            DocumentStack.GetCurrentScene().CreateMaterial(this, "Room's space material", transparency, color == null ? (vim.Vector3?) null : color.ToVector3() );
        }

        /// <summary>
        /// Copies only name, diffuse color and map, and alpha test settings, with the new
        /// transparency; other data fields keep their defaults, and this constructor does not add
        /// the copy to the scene.
        /// </summary>
        public MaterialDesc(MaterialDesc other, double transparency)
        {
			data.transparency = (float)transparency;
			data.name = other.data.name;
			data.diffuse_color = other.data.diffuse_color;
			data.diffuse_map_id = other.data.diffuse_map_id;
			data.alpha_test = other.data.alpha_test;
			data.alpha_test_value = other.data.alpha_test_value;
            CalculateId();
        }
        public bool HasSurfaceColor { get; }
        public bool HasTransparency { get; }

        /// <summary>
        /// Material for a view filter's override graphics; it is not added to the scene here.
        /// </summary>
        public MaterialDesc(OverrideGraphicSettings gs, string filterName, ElementFilter elementFilter)
        {
            Filter = elementFilter;
            var sw = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            data.name = filterName;
            data.diffuse_color = new vim.Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            // Override transparency is a 0–100 percent, e.g. 50 becomes 0.5; any value above zero
            // marks HasTransparency.
            data.transparency = gs.Transparency / 100f;
            HasTransparency = gs.Transparency > 0;
            // The surface pattern color replaces the 0.8 grey only when the pattern is visible and
            // its color is valid.
            if (gs.IsSurfaceForegroundPatternVisible && gs.SurfaceForegroundPatternColor.IsValid)
            {
                HasSurfaceColor = true;
                data.diffuse_color.x = gs.SurfaceForegroundPatternColor.Red / 255f;
                data.diffuse_color.y = gs.SurfaceForegroundPatternColor.Green / 255f;
                data.diffuse_color.z = gs.SurfaceForegroundPatternColor.Blue / 255f;
            }

            CalculateId();
            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - sw;
        }
        /// <summary>
        /// Builds a material from a render MaterialNode, optionally reading its appearance asset
        /// when renderAppearance is true; mergeTransparency below 1 overrides every other
        /// transparency source.
        /// </summary>
        public MaterialDesc(MaterialNode node, bool renderAppearance, float mergeTransparency = 1.0f)
        {
            var sw = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            try
            {
	            _isDiffuseScaleUse = false; // reset value. Fix crash when a door uses 2 materials (a window material inside the door material)
	            _bumpScaleX = _bumpScaleY = 1;
	            Material mat = null;
	            data.name = "Unknown";
	            // An Id of -1 means the node has no material element; in that case the Id is
	            // computed from the finished data near the end.
	            if (node.MaterialId.IntegerValue != -1)
	            {
		            mat = DocumentStack.GetCurrentDocument().GetElement(node.MaterialId) as Material;
		            // The key string starts with mergeTransparency formatted "#.##", e.g. 1.0
		            // gives "1" and 0.5 gives ".5", and then takes the override asset's hash or
		            // the material and appearance asset ids.
		            var golaffa = mergeTransparency.ToString("#.##");
		            if (node.HasOverriddenAppearance)
		            {
			            golaffa += node.GetAppearanceOverride().GetHashCode();
		            }
		            else
		            {
			            golaffa += node.MaterialId.IntegerValue;
			            if (mat != null) golaffa += mat.AppearanceAssetId.IntegerValue;
		            }
		            if (mat != null)
		            {
			            data.name = mat.Name;
		            }
		            Id = DocumentStack.GetCurrentScene().MakeGuid(golaffa);
                    // When the scene already reports this Id the constructor returns without
                    // filling or adding anything; the finally block still records the timing.
                    if (DocumentStack.GetCurrentScene().HasMaterial(Id)) return;
	            }
	            try
	            {
		            // An invalid node color falls back to mid grey 0.5.
		            if (node.Color.IsValid)
			            data.diffuse_color = new vim.Vector3 { x = (float)node.Color.Red / 255, y = (float)node.Color.Green / 255, z = (float)node.Color.Blue / 255 };
		            else
			            data.diffuse_color = new vim.Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
		            data.transparency = (float)node.Transparency;
		            // Node glossiness is divided by 255 to get a 0–1 value.
		            data.glossness = node.Glossiness / 255f;
	            }
	            catch (Exception ex)
	            {
		            //should never fall here, but sometimes in xxxxx_Overlaps.rvt model "node.Color" doesnt work :(
		            data.diffuse_color = new vim.Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
		            amazon.lib.Log.Write("Color getting exception: {0}", ex.ToString());
	            }

	            data.angle = 0.0f;
	            data.offset = new vim.Vector2();
	            data.scale = new vim.Vector2{ x = 1, y = 1 };
	            _hardwoodTintEnabled = false;
	            _hardwoodTintColor = new XYZ(1, 1, 1);
	            // An overridden appearance takes precedence over the node's own appearance; an
	            // exception from either call leaves asset null.
	            Asset asset = null;
	            try
	            {
		            if (node.HasOverriddenAppearance)
		            {
			            asset = node.GetAppearanceOverride();
		            }
		            else
		            {
			            asset = node.GetAppearance();
		            }


	            }
	            catch (Exception) { // fix crash with SurfaceElement material exception: The specified material was not found
	            }
	            // An empty asset is replaced by the material's AppearanceAssetElement rendering
	            // asset, and if that is still empty, by a library asset with the same library and
	            // asset name.
	            if (asset != null && asset.Size == 0 && mat != null)
	            {
		            var materialAppearance = DocumentStack.GetCurrentDocument().GetElement(mat.AppearanceAssetId) as AppearanceAssetElement;
		            if (materialAppearance != null)
		            {
			            asset = materialAppearance.GetRenderingAsset();
		            }
		            if (asset == null || asset.Size == 0) // use Opaque as fallback if no render asset present
			            foreach (var twoAsset in DocumentStack.GetCurrentDocument().Application.GetAssets(AssetType.Appearance))
			            {
				            if (asset.LibraryName == twoAsset.LibraryName && asset.Name == twoAsset.Name)
				            {
					            asset = twoAsset;
					            break;
				            }
			            }
	            }
	            if (mat != null)
	            {
		            // The material's transparency parameter is a percent and overrides the node
		            // transparency, e.g. 30 becomes 0.3.
		            Parameter param = mat.get_Parameter(BuiltInParameter.ALL_MODEL_TRANSPARENCY);
		            if (param != null)
		            {
			            data.transparency = param.AsInteger() / 100f;
		            }
		            // Glass with zero transparency is given 0.7.
		            if (mat.MaterialCategory == "Glass" && data.transparency == 0)
			            data.transparency = 0.7f;
		            data.name = mat.Name;
		            // Material class and asset name are upper-cased to match against upper-cased
		            // type names; a missing asset passes an empty name.
		            SetMaterialType(mat.MaterialClass.ToUpper(), (asset != null) ? asset.Name.ToUpper() : "" );
	            }

	            // Without renderAppearance no asset properties are read, so textures, tint, decal
	            // and scale fields keep their defaults.
	            if (renderAppearance) GetAssetProperties(asset);

	            // Only a diffuse texture_RealWorldScaleX sets the flag; otherwise the bump scales,
	            // 1 by default, become the material scale.
	            if (!_isDiffuseScaleUse)
	            {
		            data.scale.x = (float)_bumpScaleX;
		            data.scale.y = (float)_bumpScaleY;
	            }

				// IMP: Keep the following lasts.
				// The following properties has priority

				if (_hardwoodTintEnabled)
				{
					// An enabled hardwood tint replaces the diffuse color outright.
					data.diffuse_color = new vim.Vector3 { x = (float) _hardwoodTintColor.X, y = (float) _hardwoodTintColor.Y, z = (float)_hardwoodTintColor.Z };
				}

				// With no texture the tint multiplies the color, e.g. red 0.8 with tint 0.5 gives
				// 0.4.
				if (data.diffuse_map_id.IsEmpty() && _useTint) // apply tint if color only
	            {
		            data.diffuse_color.x *= (float)_tintColor.X;
		            data.diffuse_color.y *= (float)_tintColor.Y;
		            data.diffuse_color.z *= (float)_tintColor.Z;
	            }

	            // With a texture the tint becomes the diffuse color, which then tints the texture.
	            if (!data.diffuse_map_id.IsEmpty() && _useTint)
	            {
		            data.diffuse_color = new vim.Vector3 { x = (float)_tintColor.X, y = (float)_tintColor.Y, z = (float)_tintColor.Z };
				}
	            // Texture offsets are scaled by the texture scale, e.g. offset -2 with scale 0.5
	            // gives -1.
	            if (_useWorldOffset)
	            {
		            data.offset.x *= data.scale.x;
		            data.offset.y *= data.scale.y;
	            }
	            // Example: top_left (0.25, 0.75), top_right (0.75, 0.75), bottom_right (0.75,
	            // 0.25) give sizes 0.5 and scale 2; offsets are -0.5 and -1.5, and after removing
	            // the whole part both become -0.5.
	            if (_decal.Count == 4)
	            {
		            float sizev = _decal["top_right-1"].x - _decal["top_left-1"].x;
		            float sizeh = _decal["top_right-1"].y - _decal["bottom_right-1"].y;
		            data.scale.x = Math.Abs(sizev) > 0.01 ? 1f / sizev : 1f;
		            data.scale.y = Math.Abs(sizeh) > 0.01 ? 1f / sizeh : 1f;
		            data.offset.x = -_decal["top_left-1"].x * data.scale.x;
		            data.offset.y = -_decal["top_left-1"].y * data.scale.y;
		            data.offset.x -= (float)Math.Truncate(data.offset.x);
		            data.offset.y -= (float)Math.Truncate(data.offset.y);
		            // A fractional offset between 0.01 and 0.99 on either axis moves the texture
		            // to the scene's current decal and clears the material's diffuse map.
		            if (Math.Abs(data.offset.x) > 0.01 && Math.Abs(data.offset.x) < 0.99 || Math.Abs(data.offset.y) > 0.01 && Math.Abs(data.offset.y) < 0.99)
		            {
			            DocumentStack.GetCurrentScene().CurrentDecalTextureId = data.diffuse_map_id;
			            data.diffuse_map_id = Guid.Empty;
			            DocumentStack.GetCurrentScene().CurrentDecal = _decal;
		            }
		        }
	            // A texture with no tint gets white diffuse, so the texture is shown unchanged.
	            if (!data.diffuse_map_id.IsEmpty() & !_useTint && !_hardwoodTintEnabled)
		            data.diffuse_color = new vim.Vector3 { x = 1, y = 1, z = 1 };
                // These three fill bump, gloss and roughness from tables by material_type,
                // replacing any glossiness read earlier.
                SetBumpAmount();
		        SetGlossiness();
		        SetRoughness();
		        if (mergeTransparency < 1)
		            data.transparency = mergeTransparency;
                // Materials without an element get their Id from the finished data; the others
                // already carry the hash-based Id.
                if (node.MaterialId.IntegerValue == -1) CalculateId();
	            DocumentStack.GetCurrentScene().Add(this);
	            return;
            }
            catch (Exception ex)
            {
                // IOException is rethrown; any other error is logged, and the material is still
                // added under a fresh random Guid.
                amazon.lib.Log.WriteError("MaterialDesc", ex);
                if (ex is IOException)
                    throw;
                Id = Guid.NewGuid();
                DocumentStack.GetCurrentScene().Add(this);
            }
            finally
            {
                // Runs on every exit, including the early return for an existing material.
                DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - sw;
            }
        }
        /// <summary>
        /// Alpha-tested material from an image file, named after the file; the texture is added to
        /// the scene before its Id is stored as the diffuse map.
        /// </summary>
        public MaterialDesc(string texturePath, int materialType, vimexp.MaterialDesc.CullMode cullMode = 0)
        {
	        var sw = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
	        data.name = Path.GetFileNameWithoutExtension(texturePath);
			data.diffuse_color = new vim.Vector3 { x = 1, y = 1, z = 1 };
	        var texture = new TextureDesc(texturePath);
	        data.scale = new vim.Vector2 {x = 1, y = 1 };
			data.alpha_test_value = 0.1f;
	        data.alpha_test = true;
	        data.material_type = materialType;
	        DocumentStack.GetCurrentScene().Add(texture);
			data.diffuse_map_id = texture.Id;
	        data.cullMode = cullMode;
            CalculateId();
            DocumentStack.GetCurrentScene().Add(this);
            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - sw;
		}
        private void SetBumpAmount()
        {
            // The table has 18 entries indexed directly by data.material_type, so each position
            // matches a material type's integer value.
            var bumpAmounts = new[] { 1.0f, 1, 1, 1, 0.2f, 0.5f, 1, 0.5f, 1, 1, 0.5f, 1, 0.6f, 1, 0.5f, 1, 1, 1 };
            data.bumpamount = bumpAmounts[data.material_type];
        }
        private void SetGlossiness()
        {
            var glossiness = new[] { 0.1f, 1, 0, 0.2f, 1, 0.2f, 0.1f, 0.8f, 1, 0.6f, 1, 0.2f, 0.3f, 1, 0.1f, 0.2f, 0.2f, 0.2f };
            data.glossness = glossiness[data.material_type];
        }
        private void SetRoughness()
        {
            var roughness = new[] { 1.0f, 0.7f, 1, 0.9f, 0, 0.8f, 0.7f, 0.1f, 0, 0.4f, 0, 0.7f, 0.8f, 0, 1, 1, 1, 1 };
            data.roughness = roughness[data.material_type];
        }
        /// <summary>
        /// Picks material_type from the material class first, then from the asset name, and falls
        /// back to 0.
        /// </summary>
        private void SetMaterialType(string materialClass, string assetName)
        {
	        // PLANT and FABRIC map straight to type 0 without searching.
	        if (materialClass == "PLANT" || materialClass == "FABRIC")
	        {
		        data.material_type = 0;
		        return;
	        }

	        // Searches from Fabric down to 0, so when several type names occur in the class the
	        // one with the higher value wins; a match of value 0 falls through to the asset-name
	        // search.
	        for (vim.Vimexp2.MaterialType type = vim.Vimexp2.MaterialType.Fabric; type >= 0; --type)
                if (materialClass.Contains(type.ToString().ToUpper()))
                {
                    data.material_type = (int) type;
                    if (data.material_type == 0)
                        break;
                    return;
                }
            for (vim.Vimexp2.MaterialType type = vim.Vimexp2.MaterialType.Fabric; type >= 0; --type)
                if (assetName.Contains(type.ToString().ToUpper()))
                {
                    data.material_type = (int) type;
                    return;
                }
            data.material_type = 0;
        }
        /// <summary>
        /// Walks each property of an asset by index; a null asset does nothing.
        /// </summary>
        private void GetAssetProperties(AssetProperties properties)
        {
            if (properties != null)
            {
                for (var i = 0; i < properties.Size; i++)
                {
                    GetAssetProperty(properties.GetByIndex(i));
                }
            }
        }

        /// <summary>
        /// Reads the property's own value first, then recurses into lists, nested assets, property
        /// sets and references, and finally into connected properties of non-reference properties.
        /// </summary>
        private void GetAssetProperty(AssetProperty prop)
        {
            TestProperty(prop);
            switch (prop.Type)
            {
                case AssetPropertyType.APT_List:
                    {
                        var list = prop as AssetPropertyList;
                        if (list != null && list.GetValue().Count > 0)
                        {
                            foreach (var p in list.GetValue())
                            {
                                GetAssetProperty(p);
                            }
                        }
                        break;
                    }
                case AssetPropertyType.APT_Asset:
                    {
                        if (prop is Asset asset)
                        {
	                        GetAssetProperties(asset);
                        }
                        break;
                    }
                case AssetPropertyType.APT_Properties:
	                if (prop is AssetProperties prop1) GetAssetProperties(prop1);
		            break;
	            case AssetPropertyType.APT_Reference:
                    {
	                    if (prop is AssetPropertyReference reference)
	                    {
		                    // The reference name is pushed so properties reached through it are
		                    // routed by that name, and it is popped once they are done.
		                    _assetProp.Push(prop.Name);
		                    if (reference.GetAllConnectedProperties().Count > 0)
		                    {
			                    foreach (var p in reference.GetAllConnectedProperties())
				                    GetAssetProperty(p);
		                    }

		                    _assetProp.Pop();
	                    }
	                    break;
                    }

                case AssetPropertyType.APT_Unknown:
                case AssetPropertyType.APT_Int64:
                case AssetPropertyType.APT_UInt64:
                    break;
            }

            // References skip WriteConnectedProperties because their connected properties were
            // already walked in the switch.
            if (prop is AssetPropertyReference)
	            PropReference();
            else
                WriteConnectedProperties(prop);
        }

        private static void PropReference()
        {
        }

        /// <summary>
        /// Connected properties, such as a texture attached to a color, are walked with the
        /// parent's name on the stack, so a bitmap under generic_diffuse goes to the diffuse map.
        /// </summary>
        private void WriteConnectedProperties(AssetProperty prop)
        {
            if (prop.NumberOfConnectedProperties > 0)
            {
                _assetProp.Push(prop.Name);
                for (var i = 0; i < prop.NumberOfConnectedProperties; i++)
                {
                    GetAssetProperty(prop.GetConnectedProperty(i));
                }
                _assetProp.Pop();
            }
        }

        /// <summary>
        /// Sends leaf values to the type-specific parsers; any error other than IOException is
        /// logged and swallowed, so one bad property does not stop the walk.
        /// </summary>
        private void TestProperty(AssetProperty prop)
        {
            try
            {
                switch (prop.Type)
                {
                    case AssetPropertyType.APT_Boolean:
                        ParseBoolProperty(prop);
                        break;
                    case AssetPropertyType.APT_String:
                        ParseStringProperty(prop);
                        break;
                    case AssetPropertyType.APT_Integer:
                        ParseIntegerProperty(prop);
                        break;
                    case AssetPropertyType.APT_Double1:
                        ParseDoubleProperty(prop);
                        break;
                    case AssetPropertyType.APT_Distance:
                        ParseDistanceProperty(prop as AssetPropertyDistance);
                        break;
                    case AssetPropertyType.APT_DoubleArray4d:
                        ParseArray4dProperty(prop);
                        break;
                    case AssetPropertyType.APT_DoubleArray2d:
                        ParseArray2dProperty(prop);
                        break;
                }
            }
            catch(Exception ex)
            {
                amazon.lib.Log.WriteError("TestProperty", ex);
                if (ex is IOException)
                    throw;
            }
        }

        private void ParseStringProperty(AssetProperty prop)
        {
            // A non-empty bitmap path becomes the diffuse map under a diffuse parent, and the bump
            // map otherwise.
            if (prop.Name == "unifiedbitmap_Bitmap" && !string.IsNullOrEmpty(((AssetPropertyString)prop).Value))
            {
                if (IsDiffuseProperty())
                    data.diffuse_map_id = Textures.CreateTexture((prop as AssetPropertyString).Value);
                else
                    data.bump_map_id = Textures.CreateTexture((prop as AssetPropertyString).Value);
            }
        }

        private void ParseIntegerProperty(AssetProperty prop)
        {
            if (prop.Name == "hardwood_tint_enabled")
            {
	            // Any value above zero turns hardwood tint on.
	            _hardwoodTintEnabled = (prop as AssetPropertyInteger).Value > 0;
	        }
        }

        private void ParseDoubleProperty(AssetProperty prop)
        {
            // Only properties in a diffuse context change angle, glossiness or transparency.
            if (!IsDiffuseProperty())
                return;
            var val = (float)(prop as AssetPropertyDouble).Value;
	        switch(prop.Name)
            {
                case "texture_WAngle":
                    // Example: 90 becomes -90, then 270, then about 4.712 rad; 450 becomes -450,
                    // then -90 after the modulo, then 270.
                    val = -val;
                    if (Math.Abs(val) > 360)
                        val %= 360;
                    if (val < 0)
                        val += 360;
                    data.angle = val * (float) Math.PI / 180.0f;
                    break;
                case "generic_glossiness":
                    data.glossness = val;
                    break;
                case "generic_transparency":
                    data.transparency = val;
                    break;
            }
        }

        private void ParseDistanceProperty(AssetPropertyDistance prop)
        {
			var diffuse = IsDiffuseProperty();
	        // CommonUtils.GetFeetsValue converts the distance; each scale is its reciprocal, e.g.
	        // 2 gives 0.5.
	        var val = (float)CommonUtils.GetFeetsValue(prop);
            switch (prop.Name)
            {
                case "unifiedbitmap_RealWorldScaleX":
                    data.scale.x = 1f / val;
                    break;
                case "unifiedbitmap_RealWorldScaleY":
                    data.scale.y = 1f / val;
                    break;
                case "texture_RealWorldScaleX":
                    // Only the X scale marks that a diffuse scale was used; the Y scale does not
                    // set the flag.
                    if (diffuse)
                    {
						_isDiffuseScaleUse = true;
						data.scale.x = 1f / val;
                    }
					else
						_bumpScaleX = 1f / val;
                    break;
                case "texture_RealWorldScaleY":
                    if (diffuse)
                        data.scale.y = 1f / val;
                    else
	                    _bumpScaleY = 1f / val;
                    break;
                case "unifiedbitmap_RealWorldOffsetX":
                    data.offset.x = val;
                    break;
                case "unifiedbitmap_RealWorldOffsetY":
                    data.offset.y = val;
                    break;
                case "texture_RealWorldOffsetX":
                    // Texture offsets are negated and flag the constructor to scale them
                    // afterwards.
                    _useWorldOffset = true;
					data.offset.x = -val;
                    break;
                case "texture_RealWorldOffsetY":
                    data.offset.y = -val;
                    _useWorldOffset = true;
                    break;
                default: break;
            }
        }

        private void ParseBoolProperty(AssetProperty prop)
        {
            // Only booleans in a diffuse context are read.
            if (!IsDiffuseProperty())
                return;
	        switch (prop.Name)
	        {
		        case "common_Tint_toggle":
		            if ((prop as AssetPropertyBoolean).Value)
		            {
			            _useTint = true;
			            // Uses the tint color if it was already read; otherwise the current one
			            // stays until ParseArray4dProperty sees tint is on.
			            _tintColor = _tempTintColor ?? _tintColor;
		            }
		            break;
		        case "generic_is_metal":
		            if ((prop as AssetPropertyBoolean).Value)
		            {
			            // A metal gets a 0.9 grey specular and the Aluminum type, which
			            // SetMaterialType can later replace when a material is present.
			            data.specular_color = new vim.Vector3 {x = 0.9f, y = 0.9f, z = 0.9f};
			            data.material_type = (int) vim.Vimexp2.MaterialType.Aluminum;
		            }
		            break;
	        }
        }
        private void ParseArray2dProperty(AssetProperty prop)
        {
            var vector = new vim.Vector2();
            // The first value read for a corner is kept; names other than the four corners are
            // ignored.
            if (!_decal.ContainsKey(prop.Name))
            {
                switch (prop.Name)
                {
                    case "top_left-1":
                        {
                            vector.x = (float)(prop as AssetPropertyDoubleArray2d).Value[0];
                            vector.y = (float)(prop as AssetPropertyDoubleArray2d).Value[1];
                            _decal.Add(prop.Name, vector);
                            break;
                        }
                    case "top_right-1":
                        {
							vector.x = (float)(prop as AssetPropertyDoubleArray2d).Value[0];
							vector.y = (float)(prop as AssetPropertyDoubleArray2d).Value[1];
							_decal.Add(prop.Name, vector);
							break;
                        }
                    case "bottom_right-1":
                        {
							vector.x = (float)(prop as AssetPropertyDoubleArray2d).Value[0];
							vector.y = (float)(prop as AssetPropertyDoubleArray2d).Value[1];
							_decal.Add(prop.Name, vector);
							break;
                        }
                    case "bottom_left-1":
                        {
							vector.x = (float)(prop as AssetPropertyDoubleArray2d).Value[0];
							vector.y = (float)(prop as AssetPropertyDoubleArray2d).Value[1];
							_decal.Add(prop.Name, vector);
							break;
                        }
                    default: break;
                }
            }
        }

        private void ParseArray4dProperty(AssetProperty prop)
        {
            switch(prop.Name)
            {
	            case KeyGenericDiffuse:
	            case KeyWallPaintColor:
	            case KeyPlasticVinylColor:
		            // Only the first three of the four components are used as RGB.
		            var diff = (prop as AssetPropertyDoubleArray4d).GetValueAsDoubles();
		            data.diffuse_color.x = (float) diff.ElementAt(0);
		            data.diffuse_color.y = (float)diff.ElementAt(1);
		            data.diffuse_color.z = (float)diff.ElementAt(2);
		            break;
	            case KeyCommonTintColor:
		            _tempTintColor = new XYZ((prop as AssetPropertyDoubleArray4d).GetValueAsDoubles().ElementAt(0),
			            (prop as AssetPropertyDoubleArray4d).GetValueAsDoubles().ElementAt(1),
			            (prop as AssetPropertyDoubleArray4d).GetValueAsDoubles().ElementAt(2));
		            // If tint is not yet on, the value waits in _tempTintColor for the toggle.
		            if (_tintColor.X == 1 && _tintColor.Y == 1 && _tintColor.Z == 1 && _useTint)
			            _tintColor = _tempTintColor;
		            break;
	            case KeyHardwoodTintColor:
		            // Hardwood tint color is replaced each time it is read, so the last value
		            // wins.
		            _hardwoodTintColor = new XYZ((prop as AssetPropertyDoubleArray4d).GetValueAsDoubles().ElementAt(0),
			            (prop as AssetPropertyDoubleArray4d).GetValueAsDoubles().ElementAt(1),
			            (prop as AssetPropertyDoubleArray4d).GetValueAsDoubles().ElementAt(2));
		            break;
	            }
        }

        /// <summary>
        /// Top-level properties, with an empty stack, count as diffuse; otherwise the parent name
        /// is matched by substring, and only the decal test ignores case.
        /// </summary>
        private bool IsDiffuseProperty()
        {
            if (_assetProp.Count == 0)
                return true;
            if (_assetProp.Peek().Contains("diffuse") || _assetProp.Peek().Contains("color") || _assetProp.Peek().Contains("opaque_albedo")
                 || _assetProp.Peek().ToLower().Contains("decal") || _assetProp.Peek().Contains("generic_cutout_opacity") )
                return true;
            return false;
        }
    }
}
