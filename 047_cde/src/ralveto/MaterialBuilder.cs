/*
 * Looks up shaders by name once, in the constructor of a lazily created singleton, and stores them
 * in dictionaries keyed by ShaderType, then makes materials from them. Build picks the normal,
 * alphablend or selected dictionary and returns a new material on every call. GetCommon draws on a
 * separate set of clash and depth shaders and keeps one shared material per type. Change swaps a
 * material's shader in place. A shader that Shader.Find cannot locate has no entry, so lookups for
 * it yield null or leave the material unchanged.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ralveto
{

public sealed class MaterialBuilder
{
	private static MaterialBuilder instance;
	public static MaterialBuilder Instance
	{
		// The instance is created on first access, and the constructor's Shader.Find calls run at
		// that moment.
		get { return instance ?? (instance = new MaterialBuilder()); }
	}
	
	public enum ShaderCategory
	{
		Normal,
		Alphablend,
		Selected,
		SIZE
	}
	
	private MaterialBuilder()
	{
		// Each call fills three caches: the plain shader, the id plus "_alphablend", and a
		// selection shader that defaults to "Evvirel/Selected".
		CacheShader(ShaderType.Default, "Diffuse");
		CacheShader(ShaderType.Specular, "Evvirel/Specular");
		CacheShader(ShaderType.BumpedSpecular, "Evvirel/Bumped/Specular");
		CacheShader(ShaderType.TransparecySpecular, "Evvirel/Transparency/Specular", "Evvirel/Transparency/Specular_select");
		CacheShader(ShaderType.AlphaTest, "Evvirel/Alphatest");
		CacheShader(ShaderType.Skybox, "RenderFX/Skybox");
		CacheShader(ShaderType.SelfIluminated, "Evvirel/SelfIlluminatedSpecular");
		CacheShader(ShaderType.Billboard, "Evvirel/Billboard", "Evvirel/Billboard_select");
		CacheShader(ShaderType.Billboard16, "Evvirel/Billboard_16", "Evvirel/Billboard_16_select");
		CacheShader(ShaderType.PointCloud, "Evvirel/PointCloud", "Evvirel/PointCloud_select");
		
		cacheShader(shaderCommonCache, ShaderType.ClashOpaque, "Evvirel/ClashOpaque");
		cacheShader(shaderCommonCache, ShaderType.ClashOpaque_select, "Evvirel/ClashOpaque_select");
		cacheShader(shaderCommonCache, ShaderType.ClashTransparent, "Evvirel/ClashTransparent");
		cacheShader(shaderCommonCache, ShaderType.ClashTransparent_select, "Evvirel/ClashTransparent_select");
		cacheShader(shaderCommonCache, ShaderType.PointCloudClashOpaque, "Evvirel/PointCloudClashOpaque");
		cacheShader(shaderCommonCache, ShaderType.PointCloudClashOpaque_select, "Evvirel/PointCloudClashOpaque_select");
		cacheShader(shaderCommonCache, ShaderType.PointCloudClashTransparent, "Evvirel/PointCloudClashTransparent");
		cacheShader(shaderCommonCache, ShaderType.PointCloudClashTransparent_select, "Evvirel/PointCloudClashTransparent_select");
		cacheShader(shaderCommonCache, ShaderType.WriteDepth, "Evvirel/WriteDepth");
	}
	
	IDictionary<ShaderType, Shader> shaderCache = new Dictionary<ShaderType, Shader>();
	IDictionary<ShaderType, Shader> shaderCache_alphablend = new Dictionary<ShaderType, Shader>();
	IDictionary<ShaderType, Shader> shaderCache_selected = new Dictionary<ShaderType, Shader>();
	
	IDictionary<ShaderType, Shader> shaderCommonCache = new Dictionary<ShaderType, Shader>();
	
	IDictionary<ShaderType, Material>	materialCommonCache = new Dictionary<ShaderType, Material>();
	
	public Material Build(ShaderType type, ShaderCategory category)
	{
		// Any category other than the three named ones, such as SIZE, falls through to the normal
		// cache.
		var cache = category switch
		{
			ShaderCategory.Normal      => shaderCache,
			ShaderCategory.Alphablend  => shaderCache_alphablend,
			ShaderCategory.Selected    => shaderCache_selected,
			_                          => shaderCache
		};

		if (!cache.TryGetValue(type, out var shader) || shader == null)
		{
			// Only Normal misses are logged, because alphablend and selected variants exist only
			// when their shaders were found.
			if (category == ShaderCategory.Normal)
				Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
			return null;
		}
		// Each call makes a new material that is not cached here; HideAndDontSave keeps it out of
		// the hierarchy and unsaved, so whoever holds it must destroy it.
		var result = new Material(shader);
		result.name		= type.ToString();
		result.hideFlags= HideFlags.HideAndDontSave;
		
		return result;
	}
	
	public Material GetCommon(ShaderType type)
	{
		Material result = null;
		if (materialCommonCache.TryGetValue(type, out result))
		{
			return result;
		}
		Shader shader = null;
		if (!shaderCommonCache.TryGetValue(type, out shader) || shader == null)
		{
			Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
			return null;
		}
		result = new Material(shader);
		result.name		= type.ToString();
		result.hideFlags= HideFlags.HideAndDontSave;
		
		// The transparent clash types also turn on intersection highlighting and set a z-bias of 1
		// before the material is cached.
		if (type == ShaderType.ClashTransparent ||
			type == ShaderType.ClashTransparent_select)
		{
			result.EnableKeyword("HIGHLIGHT_INTERSECTION");
			result.DisableKeyword("HIGHLIGHT_INTERSECTION_OFF");
			result.SetFloat(SceneBuilder.ZBiasPropertyId, 1.0f);
		}
		
		// Later calls return this same shared material, so any change made to it affects every
		// caller.
		materialCommonCache.Add(type, result);
		return result;
	}
	
	public Material Change(Material instance, ShaderType type)
	{
		Shader shader = null;
		// Only the normal cache is consulted; on a miss the material keeps its current shader.
		if (!shaderCache.TryGetValue(type, out shader) || shader == null)
		{
			Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
			return instance;
		}
		if (instance.shader != shader)
			instance.shader = shader;
		return instance;
	}
	
	void cacheShader(IDictionary<ShaderType, Shader> cache, ShaderType type, string id)
	{
		try
		{
			Shader sh = Shader.Find(id);
			// A shader that is not found leaves no entry, and later lookups treat it as missing.
			if (sh == null) return;
			// Add throws when a type is repeated, and the catch logs this instead of passing it
			// on.
			cache.Add(type, sh);
		}
		catch (System.Exception e)
		{
			Debug.LogErrorFormat("Build shader, id: {0}, type: {1}.\n{2}", id, type, e);
		}
	}
	
	void CacheShader(ShaderType type, string id, string select_id = "Evvirel/Selected")
	{
		cacheShader(shaderCache, type, id);
		// The alphablend variant is looked up under the base name plus "_alphablend", for example
		// "Evvirel/Specular_alphablend".
		cacheShader(shaderCache_alphablend, type, id + "_alphablend");
		cacheShader(shaderCache_selected, type, select_id);
	}
}

}
