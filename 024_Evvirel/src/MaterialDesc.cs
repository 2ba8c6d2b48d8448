/*
 * Builds exportable scene materials from the material properties collected while a scene is
 * walked. MaterialStorage receives attributes through StartEntity, OnAttribute and PopEntity. It
 * keeps a stack of property lists, one per entity, and caches texture descriptors by raw path. The
 * MaterialDesc constructor fills defaults, optionally from an array of color values.
 * ProcessProperties then overrides the name, colors, transparency and UV scale, and picks diffuse
 * and bump textures, falling back to pictures from enclosing entities. Texture files are resolved
 * under shared library folders in the program files folder, and CheckEquality compares two results
 * field by field, logging the first difference.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using vim;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
	/// <summary>
	/// The Id hashes only the file name, so two resolved paths that end in the same file name
	/// produce the same Id.
	/// </summary>
	internal class TextureDesc : SceneTexture{ public TextureDesc(string _path) { path = _path; Id = vimexp.Utils.LongToGUID( Hash.Long(Path.GetFileName(path)) ); } }
	
	/// <summary>
	/// Fills the inherited data record; every branch of the constructor ends by calling CalculateId
	/// once all data fields are set.
	/// </summary>
	public class MaterialDesc : SceneMaterial
	{
		/// <summary>
		/// Set at most once, by the first non-bump picture property that resolves to an existing
		/// file.
		/// </summary>
		internal TextureDesc diffuseTexture;
		/// <summary>
		/// Normally set once, but a property whose value contains "standing.seam" replaces it
		/// whenever such a property is seen.
		/// </summary>
		internal TextureDesc bumpTexture;
		/// <summary>
		/// True once a named color property parses; it keeps the integer color from key
		/// lcldrevit_parameter_-1002110 from replacing that color.
		/// </summary>
		private bool hasColor;

		#region constructors

		/// <summary>
		/// array_mat indices 4-6 give diffuse, 7-9 specular, 13 roughness and 14 transparency;
		/// unboxing with (float) throws if those elements are not boxed floats.
		/// </summary>
		public MaterialDesc(Array array_mat, MaterialStorage matStorage, bool isRoom = false)
		{
			// Record start time
			long start = ExportStats.TimeStamp;

			if (array_mat != null)
			{
				data.diffuse_color  = new Vector3 { x = (float)array_mat.GetValue(4),  y = (float)array_mat.GetValue(5),  z = (float)array_mat.GetValue(6) };
				data.specular_color = new Vector3 { x = (float)array_mat.GetValue(7),  y = (float)array_mat.GetValue(8),  z = (float)array_mat.GetValue(9) };
				data.name = string.Format("Color diffuse R={0} G={1} B={2}", data.diffuse_color.x.ToString(CultureInfo.InvariantCulture), data.diffuse_color.y.ToString(CultureInfo.InvariantCulture), data.diffuse_color.z.ToString(CultureInfo.InvariantCulture));
				// Roughness is the complement of element 13, so 0.25 gives 0.75.
				data.roughness      = 1.0f - (float)array_mat.GetValue(13);
				// Exactly 1.0 becomes 0; any other value is kept, so 0.3 stays 0.3.
				data.transparency   = (float)array_mat.GetValue(14) == 1.0f ? 0.0f : (float)array_mat.GetValue(14);
			}
			else
			{
				data.name           = "unnamed material";
				data.diffuse_color  = new Vector3 { x = (float)0.5, y = (float)0.5, z = (float)0.5 };
				data.specular_color = new Vector3 { x = (float)0.1, y = (float)0.1, z = (float)0.1 };
				data.transparency   = 0;
				data.roughness      = 1;
			}

			data.author_name        = "";
			data.glossness          = 0.1f;
			data.alpha_test         = false;
			data.alpha_test_value   = 0.35f;
			data.bumpamount         = 1.0f;

			data.diffuse_map_id     = vimexp.Guid.Empty;
			data.bump_map_id        = vimexp.Guid.Empty;
			data.normalmap_type     = vimexp.MaterialDesc.NormalMapType.NORMAL_MAP_NONE;
			data.angle              = 0f;
			data.offset             = new Vector2 { x = (float)0, y = (float)0 };
			data.scale              = new Vector2 { x = (float)1, y = (float)1 };
			data.material_type      = 0;
			data.cullMode			= vimexp.MaterialDesc.CullMode.CULLING_BACK;

			// Properties of the current entity are read first; enclosing entities are searched
			// only when that found neither a diffuse nor a bump texture.
			if (matStorage != null)
			{
				ProcessProperties(matStorage);

				if(diffuseTexture == null && bumpTexture == null) // if textures were not found they may be in material resource (external.dependency)
				{
					var textures = matStorage.GetTextureFromHierarchy();
					foreach (var item in textures)
					{
						TryAddTexture(item, matStorage);
					}
				}
			}

			// With a diffuse texture the color is forced to white, unless the texture path
			// contains "paint".
			if (diffuseTexture != null)
				if (!this.KeepDiffuseColor(diffuseTexture.path))
					data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };

			// Rooms get transparency 1 regardless of anything parsed above.
			if (isRoom)
				data.transparency = 1f;

			CalculateId();

			ExportStats.UpdateTiming(ExportStats.Subject.Mats, start);
		}

		/// <summary>
		/// Defaults to the OpenGL type and switches to DirectX when the name without its extension
		/// ends in ".norm", e.g. "seam.norm.png" gives "seam.norm". Any exception is logged and
		/// leaves the type as already set.
		/// </summary>
		private void tryParseNormalMapType(string texturePath)
		{
			try
			{
				data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NORMAL_MAP_OPENGL;
				if(Path.GetFileNameWithoutExtension(texturePath).EndsWith(".norm"))
					data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NORMAL_MAP_DIRECTX;
			}
			catch (Exception e)
			{
				Log.WriteError("tryParseNormalMapType: " + texturePath, e);
			}
		}

		#endregion
		#region methods

		/// <summary>
		/// Evvirel's workaround. 
		/// If texture name or path contains "paint" then we have to keep diffuse color
		/// </summary>
		/// <param name="pathToTexture">Original texture path</param>
		private bool KeepDiffuseColor(string pathToTexture)
		{
			// Reads the stored diffuseTexture path in lower case rather than the argument.
			return diffuseTexture.path.ToLower().Contains("paint");
		}

		/// <summary>
		/// Workaround to filter out artistic brushes break and brush def maps
		/// For example: lcogl_protein_break_def_map = C:\Program Files\Autodesk\Revit 2020\Materials\Textures\Mats\cubes-pattern-signs3.rpm
		/// </summary>
		/// <returns>True if property is not a brush or break map</returns>
		private bool IsNotBrushOrBreak(KeyValuePair<string, string> property)
		{
			return property.Key != "lcogl_protein_break_def_map" && property.Key != "lcogl_protein_brush_def_map";
		}

		/// <summary>
		/// Add texture if not already set
		/// </summary>
		private void TryAddTexture(KeyValuePair<string, string> property, MaterialStorage matStorage)
		{
			// A property counts as bump if "bump" appears in its key or value, in any case.
			bool propertyIsBump = property.Key.ToLower().Contains("bump") || property.Value.ToLower().Contains("bump");

			// Branch order matters: a bump picture fills an empty bump slot; otherwise a
			// "standing.seam" value replaces the bump even if it is not a picture; otherwise a
			// non-bump picture fills an empty diffuse slot, excluding the brush and break keys.
			if (MaterialStorage.IsPicture(property) && propertyIsBump && this.bumpTexture == null)
				this.bumpTexture = CreateTextureDesc(property.Value, matStorage, true, out data.bump_map_id);

			else if (property.Value.ToLower().Contains("standing.seam"))
			{
				// CreateTextureDesc returns null when no file is found, in which case bump_map_id
				// is left default.
				this.bumpTexture = CreateTextureDesc(property.Value, matStorage, true, out data.bump_map_id);
				if (this.bumpTexture != null)
					tryParseNormalMapType(bumpTexture.path);
			}
			
			else if (MaterialStorage.IsPicture(property) && !propertyIsBump && this.diffuseTexture == null && this.IsNotBrushOrBreak(property))
				this.diffuseTexture = CreateTextureDesc(property.Value, matStorage, false, out data.diffuse_map_id);
		}

		/// <summary>
		/// Expects "R:", "G:" and "B:" each followed by an 8-character number, e.g. "R:0.500000
		/// G:0.250000 B:0.100000". A Substring running past the end throws and is caught as false.
		/// A component that fails to parse stays 0, and an all-zero result still returns true with
		/// a default color.
		/// </summary>
		private bool TryParseColor(string value, out Vector3 color)
		{
			color = default(Vector3);
			try
			{
				float r = 0.0f;
				float g = 0.0f;
				float b = 0.0f;

				// Decimal commas become dots so InvariantCulture parsing accepts them.
				value = value.Replace(',', '.');
				int firstIndex = value.IndexOf("R:");
				if (firstIndex < 0) return false;
				float.TryParse(value.Substring(firstIndex + 2, 8), NumberStyles.Currency, CultureInfo.InvariantCulture, out r);

				// Searching from 12 characters after "R:" skips the marker and its 8-character
				// number before looking for "G:".
				firstIndex = value.IndexOf("G:", firstIndex + 12);
				if (firstIndex < 0) return false;
				float.TryParse(value.Substring(firstIndex + 2, 8), NumberStyles.Currency, CultureInfo.InvariantCulture, out g);

				firstIndex = value.IndexOf("B:", firstIndex + 12);
				if (firstIndex < 0) return false;
				float.TryParse(value.Substring(firstIndex + 2, 8), NumberStyles.Currency, CultureInfo.InvariantCulture, out b);

				if (r != 0.0f || g != 0.0f || b != 0.0f)
				{
					color = new Vector3 { x = r, y = g, z = b };
				}
				return true;
			}
			catch (Exception e)
			{
				return false;
			}
		}
		/// <summary>
		/// Parses a packed ARGB integer and divides each channel by 256, so 0xFF0000 (16711680)
		/// gives x = 255/256 ≈ 0.996, y = z = 0.
		/// </summary>
		private bool ParseColorFromInt32(string propValue, out Vector3 color)
		{
			try
			{
				System.Drawing.Color systemColor = System.Drawing.Color.FromArgb(int.Parse(propValue));
				color = new Vector3 { x = systemColor.R / 256.0f, y = systemColor.G / 256.0f, z = systemColor.B / 256.0f };
				return true;
			}
			catch (Exception e)
			{
				color = default(Vector3);
				return false;
			}
		}

		/// <summary>
		/// Any exception ends processing silently: fields already set stay set, and the scale and
		/// fallback-color steps are skipped.
		/// </summary>
		private void ProcessProperties(MaterialStorage matStorage)
		{
			try
			{
				float uScale = 1.0f, vScale = 1.0f, ao_samples = 1.0f;
				bool diffuseIsSet = false;
				Vector3 diffuse_revit = new Vector3();

				// Properties come in GetProperties order, so when a key repeats, the last matching
				// value wins.
				foreach (var prop in matStorage.GetProperties())
				{
					switch (prop.Key)
					{
						case "Name":
							data.name = prop.Value;
							break;
						case "generic_diffuse":
						case "lcogl_protein_generic_diffuse":
						case "lcogl_protein_wallpaint_color":
						case "Color":
						case "lcogl_protein_concrete_color":
						case "lcogl_protein_masonrycmu_color":
						case "lcogl_protein_metal_color":
						case "lcogl_protein_ceramic_color":
						case "lcogl_protein_plasticvinyl_color":
							Vector3 c3 = new Vector3();
							if (TryParseColor(prop.Value, out c3))
							{
								data.diffuse_color = c3;
								hasColor = true;
							}
							break;
						case "lcogl_protein_common_Tint_color":
							Vector3 c4 = new Vector3();
							if (TryParseColor(prop.Value, out c4))
							{
								data.tint_color = c4;
							}
							break;
						case "Type":
							// Glass types get 0.7, but a Transparency property later in the list
							// overwrites it.
							if (prop.Value == "Glazing" || prop.Value == "Glass")
							{
								data.transparency = 0.7f;
							}
							break;
						case "lcldrevit_parameter_-1002110":
							Vector3 color = new Vector3();
							if (prop.Value != "0" && ParseColorFromInt32(prop.Value, out color))
							{
								diffuse_revit = color;
								diffuseIsSet = true;
							}
							break;
						case "Transparency":
						case "LcOaMaterialTransparency":
							float transparency = 0.0f;
							float.TryParse(prop.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out transparency);
							// Values above 1 are read as 0-255, so 128 gives about 0.502; values
							// up to 1 are used as is.
							data.transparency = (transparency > 1) ? (transparency / 255.0f) : transparency;
							break;
						default:
							// Keys are matched by substring here; any key not matched falls
							// through to texture detection.
							if (prop.Key.Contains("ao_samples"))
							{
								float.TryParse(prop.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out ao_samples);
							}
							else if (prop.Key.Contains("RealWorldScaleX"))
							{
								float.TryParse(prop.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out uScale);
							}
							else if (prop.Key.Contains("RealWorldScaleY"))
							{
								float.TryParse(prop.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out vScale);
							}
							else
							{
								TryAddTexture(prop, matStorage);
							}
							break;
					}
				}

				// Skipped when any factor is zero, which also avoids dividing by zero. If both
				// scales exceed 10 they are divided by 12, so 24 and 36 become 2 and 3 and the
				// scale becomes 0.5 and about 0.333; if only one exceeds 10, neither is divided.
				if (uScale != 0.0f && vScale != 0.0f && ao_samples != 0.0f)
				{
					if (uScale > 10.0f && vScale > 10.0f)
					{
						uScale /= 12.0f;
						vScale /= 12.0f;
					}

					data.scale.x /= uScale;
					data.scale.y /= vScale;
				}

				// The integer color is used only when no named color property parsed.
				if (!hasColor & diffuseIsSet)
				{
					data.diffuse_color = diffuse_revit;
				}
			}
			catch (Exception e)
			{
				return;
			}
		}

		/// <summary>
		/// The cache is keyed by the raw property path and lives in the storage, so materials built
		/// from the same storage share TextureDesc objects. Unresolved paths are not cached and
		/// return a default id.
		/// </summary>
		private TextureDesc CreateTextureDesc(string path, MaterialStorage matStorage, bool isBump, out vimexp.Guid textureId)
		{
			TextureDesc textureDesc;

			if(matStorage.TexturePathToIdMapping.TryGetValue(path, out textureDesc))
			{
				textureId = textureDesc.Id;
				return textureDesc;
			}
			else
			{
				var texturePath = ResolveTexturePath(path, isBump);

				if (string.IsNullOrEmpty(texturePath))
				{
					textureId = default(vimexp.Guid);
					return null;
					
				}

				textureDesc = new TextureDesc(texturePath);
				textureId = textureDesc.Id;

				matStorage.TexturePathToIdMapping.Add(path, textureDesc);

				return textureDesc;
			}
		}

		/// <summary>
		/// Searched in order for the bare file name of ordinary texture paths.
		/// </summary>
		public static readonly IReadOnlyCollection<string> MaterialsFolders = new List<string>
		{
			@"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\",
			@"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\",
			@"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\",

		};
		/// <summary>
		/// Searched in order for the part of an external.dependency path that follows its last
		/// "Mats".
		/// </summary>
		public static readonly IReadOnlyCollection<string> ExternalDepencyPaths = new List<string>
		{
			@"\Common Files\Autodesk Shared\Materials\2021\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2020\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2019\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2018\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2017\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2016\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2015\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2014\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2013\assetlibrary_base.fbm\Mats",
			@"\Common Files\Autodesk Shared\Materials\2012\assetlibrary_base.fbm\Mats",
		};

		private string ProgramFolder
		{
			get
			{
				// The cache is per instance; if the environment variable is missing the cache
				// stays empty or null and is looked up again on the next call.
				if (!String.IsNullOrEmpty(_ProgramFolderCache))
					return _ProgramFolderCache;

				// check if windows is 64bit
				if (8 == IntPtr.Size
					|| (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
				{
					// Chosen when the process is 64-bit or when PROCESSOR_ARCHITEW6432 is set.
					_ProgramFolderCache = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				}
				else
				{
					_ProgramFolderCache = Environment.GetEnvironmentVariable("ProgramFiles");
				}

				return _ProgramFolderCache;
			}
		}
		string _ProgramFolderCache = string.Empty;

		/// <summary>
		/// Resolves real texture folder
		/// </summary>
		/// <param name="resourcePath">Path from properties</param>
		/// <returns>Full texture path</returns>
		private string ResolveTexturePath(string resourcePath, bool IsBump)
		{
			if (string.IsNullOrEmpty(resourcePath))
				return string.Empty;

			try
			{
				// External-dependency paths are tried only against the external folders; the first
				// existing file wins, otherwise an empty string.
				if (resourcePath.Contains("external.dependency"))
				{
					// For "...external.dependency\...\Mats\wood\oak.png" the remainder is
					// "\wood\oak.png", appended to each folder.
					string fallbackResourcePath = resourcePath.Substring(resourcePath.LastIndexOf("Mats") + 4);
					foreach (var externalDepencyPath in MaterialDesc.ExternalDepencyPaths)
					{
						string externalDependencyFilePath = ProgramFolder + externalDepencyPath + fallbackResourcePath;
						if (File.Exists(externalDependencyFilePath))
							return externalDependencyFilePath;
					}

					return string.Empty;
				}

				// Ordinary paths try the shared folders by file name first and the raw path last.
				string fileName = Path.GetFileName(resourcePath);
				foreach (var materialFolder in MaterialsFolders)
				{
					string fullFilePath = ProgramFolder + materialFolder + fileName;
					if (File.Exists(fullFilePath))
						return fullFilePath;
				}

				if (File.Exists(resourcePath))
					return resourcePath;
			}
			catch (Exception e)
			{
				Log.WriteError("ResolveTexturePath", e);
			}

			return string.Empty;
		}

		#endregion
		#region public methods

		/// <summary>
		/// Compare that material desc data has equal params
		/// </summary>
		public bool CheckEquality(MaterialDesc other)
		{
			if (other == null)
				return false;

			if (this == other)
				return true;

			// Texture paths must match exactly, null-safely. Colors may differ by 0.005, while
			// roughness, name, transparency and scale must match exactly. The first mismatch is
			// logged and returns false.
			if (this.diffuseTexture?.path != other.diffuseTexture?.path)
			{
				Log.Warning("Fragments have different textures: " + this.diffuseTexture?.path + " != " + other.diffuseTexture?.path);
				return false;
			}

			if (this.bumpTexture?.path != other.bumpTexture?.path)
			{
				Log.Warning("Fragments have different bump textures: " + this.bumpTexture?.path + " != " + other.bumpTexture?.path);
				return false;
			}

			if (!data.diffuse_color.AlmostEqual(other.data.diffuse_color, 0.005f))
			{
				Log.Warning(string.Format("Fragments have different diffuse color: {0} != {1}", data.diffuse_color, other.data.diffuse_color));
				return false;
			}

			if (!data.specular_color.AlmostEqual(other.data.specular_color, 0.005f))
			{
				Log.Warning(string.Format("Fragments have different specular color: {0} != {1}", data.specular_color, other.data.specular_color));
				return false;
			}

			if (data.roughness != other.data.roughness)
			{
				Log.Warning(string.Format("Fragments have different roughness: {0} != {1}", data.roughness, other.data.roughness));
				return false;
			}

			if (data.name != other.data.name)
			{
				Log.Warning("Fragments have different names: " + data.name + " != " + other.data.name);
				return false;
			}

			if (data.transparency != other.data.transparency)
			{
				Log.Warning(string.Format("Fragments have different transparency: {0} != {1}", data.transparency, other.data.transparency));
				return false;
			}

			if (data.scale.x != other.data.scale.x)
			{
				Log.Warning(string.Format("Fragments have different X scale: {0} != {1}", data.scale.x, other.data.scale.x));
				return false;
			}

			if (data.scale.y != other.data.scale.y)
			{
				Log.Warning(string.Format("Fragments have different Y scale: {0} != {1}", data.scale.y, other.data.scale.y));
				return false;
			}

			return true;
		}
		#endregion
	}

	/// <summary>
	/// Collects the material-related attributes of nested entities as string pairs in a stack, one
	/// list per entity, and owns the texture cache shared by the MaterialDesc objects built from
	/// it.
	/// </summary>
	public class MaterialStorage
	{
		public void StartEntity()
		{
			// _Top always points to the newest list; PopEntity does not reset it, so it can still
			// refer to a popped list.
			_Top = new List<KeyValuePair<string, string>>();
			_Properties.Push(_Top);
		}
		public void PopEntity()
		{
			_Properties.Pop();
		}
		List<KeyValuePair<string, string>> _Top;
		internal readonly Dictionary<string, TextureDesc> TexturePathToIdMapping = new Dictionary<string, TextureDesc>();

		bool _lastCategoryNameContainsMaterial;

		/// <summary>
		/// If the current list has entries, only they are returned. Otherwise every list on the
		/// stack is flattened outermost first, since Reverse turns the top-first stack order
		/// around, so inner values come later and win in ProcessProperties.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> GetProperties()
		{
			if (_Top?.Count > 0)
				return _Top;
			else
				return _Properties.Reverse().SelectMany(x => x);
		}

		public IEnumerable<KeyValuePair<string, string>> GetTextureFromHierarchy()
		{
			// filter out current material texture hierarchy, because they had already been enumerated in to GetProperties() and probably deleted with _Properties.Pop();
			return _Properties.Skip(1).SelectMany(x => x).Where(IsPicture);
		}

		bool IsRevitMaterialAttrib(ralveto.db.AttribBase attrib)
		{
			return attrib.category_name == "LcRevitData_Type" && attrib.name == "lcldrevit_parameter_-1002110";
		}

		public void UpdateLastCategoryName(string categoryName)
		{
			// Matches "material" in any case and applies to every OnAttribute call until the next
			// category update.
			_lastCategoryNameContainsMaterial = categoryName.ToLowerInvariant().Contains("material");
		}

		public void OnAttribute<T>(ralveto.db.AttribBase attrib, T value)
		{
			// StartEntity must have run first so that _Top exists to receive the pair.
			if (_lastCategoryNameContainsMaterial || IsRevitMaterialAttrib(attrib))
			{
				_Top.Add(new KeyValuePair<string, string>(attrib.name, value.ToString()));
			}
		}

		public static bool IsPicture(KeyValuePair<string, string> property)
		{
			var lower = property.Value.ToLower();
			// Matches the extensions anywhere in the value, so "C:\pngs\a.bmp" also counts as a
			// picture.
			return lower.Contains("jpg") || lower.Contains("png") || lower.Contains("tga");
		}

		Stack<List<KeyValuePair<string, string>>> _Properties = new Stack<List<KeyValuePair<string, string>>>();
	}
}
