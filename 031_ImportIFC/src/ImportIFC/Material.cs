/*
 * Turns an IFC engine material into a scene material. If the ambient value equals one fixed packed
 * value, a preset colour is chosen from the IFC type name. Otherwise colour, transparency and
 * gloss come from the material's colour components. Both paths call CalculateId only after data
 * has been filled.
 */
using ImportIFC.RDF.Materials;
using System;
using System.Security.Cryptography;
using vim;
using vim.Vimexp2;
using static ralveto.Utils;

namespace ImportIFC;

internal class Material : SceneMaterial
{
  public Material(ImportIFC.RDF.Materials.Material ifcMaterial, string ifcType)
  {
    // For materials without any meta data using default settings
    if (ifcMaterial.AmbientColor == 0x0AC80AFF)
    {
      UseDefaultSettings(ifcType);
      CalculateId();
      return;
    }

    // A positive packed ambient value selects the ambient components; zero or less falls back to
    // diffuse.
    var albedoColor = ifcMaterial.AmbientColor > 0
      ? new() { x = ifcMaterial.Ambient.R, y = ifcMaterial.Ambient.G, z = ifcMaterial.Ambient.B }
      : new Vector3 { x = ifcMaterial.Diffuse.R, y = ifcMaterial.Diffuse.G, z = ifcMaterial.Diffuse.B };

    data.diffuse_color = albedoColor;

    //*Set transparency for IfcSpaces to config value
    if (ifcType.ToLower().Equals("ifcspace"))
    {
      data.transparency = GlobalConfig.SettingsInstance.RevitRoomTransparency;
    }
    else
    {
      data.transparency = 0;
    }

    //*If desired transparency is not already set, set it to the IFC transparency level
    if (data.transparency == 0)
    {
      // Spaces whose configured value is 0 also end up here. Transparency is one minus the alpha
      // of the colour source chosen above; for example, alpha 0.25 gives 0.75.
      data.transparency = (float) (1 - (ifcMaterial.AmbientColor > 0 ? ifcMaterial.Ambient.A : ifcMaterial.Diffuse.A));
    }

    if (ifcMaterial.SpecularColor > 0)
    {
      var color = new Vector3d
      {
        x = ifcMaterial.Specular.R,
        y = ifcMaterial.Specular.G,
        z = ifcMaterial.Specular.B
      };

      // Gloss is the length of the specular RGB vector divided by 2.5; white (1,1,1) gives about
      // 1.732 / 2.5 ≈ 0.69.
      data.glossness = (float) Math.Sqrt(color.LenghtSquared) / 2.5f;
    }

    CalculateId();
  }

  /// <summary>
  /// Presets are tested top to bottom and the first match wins, so IfcWallStandardCase takes the
  /// wall colour. A null or empty name leaves data untouched, and any unmatched name gets grey 0.5.
  /// </summary>
  private void UseDefaultSettings(string ifcType)
  {
    if (string.IsNullOrEmpty(ifcType))
    {
      return;
    }

    if (ifcType.Contains("wall", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.98f, y = 0.92f, z = 0.74f };
    }
    else if (ifcType.Contains("site", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0, y = 0.90f, z = 0f };
    }
    else if (ifcType.Contains("roof", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.28f, y = 0.24f, z = 0.55f };
    }
    else if (ifcType.Contains("beam", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0, y = 0, z = 0.55f };
    }
    else if (ifcType.Contains("buildingelementproxy", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.95f, y = 0.94f, z = 0.74f };
    }
    else if (ifcType.Contains("column", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0, y = 0, z = 0.55f };
    }
    else if (ifcType.Contains("slab", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.47f, y = 0.53f, z = 0.60f };
    }
    else if (ifcType.Contains("window", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.68f, y = 0.85f, z = 0.90f };
      // Only the window, space, curtain wall or plate, and opening branches set transparency; the
      // others keep whatever data already holds.
      data.transparency = 0.7f;
    }
    else if (ifcType.Equals("ifcspace", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
      data.transparency = GlobalConfig.SettingsInstance.RevitRoomTransparency;
    }
    else if (ifcType.Contains("curtainwall") || ifcType.Contains("plate"))
    {
      data.diffuse_color = new Vector3 { x = 0.68f, y = 0.85f, z = 0.90f };
      data.transparency = 0.4f;
    }
    else if (ifcType.Contains("door", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.97f, y = 0.61f, z = 0.2f };
    }
    else if (ifcType.Contains("openingelement", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.2f, y = 0.2f, z = 0.8f };
      data.transparency = 0.2f;
    }
    else if (ifcType.Contains("member", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.34f, y = 0.34f, z = 0.34f };
    }
    else if (ifcType.Contains("electricalelement", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0f, y = 0.9f, z = 0.1f };
    }
    else if (ifcType.Contains("furnishingelement", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 1f, y = 0, z = 0f };
    }
    else if (ifcType.Contains("featureelementsubtraction", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 1f, y = 1f, z = 1f };
    }
    else if (ifcType.Contains("flowterminal", StringComparison.OrdinalIgnoreCase)
        || ifcType.Contains("distributionflowelement", StringComparison.OrdinalIgnoreCase)
        || ifcType.Contains("ifcflowfitting", StringComparison.OrdinalIgnoreCase)
        || ifcType.Contains("ifcrailing", StringComparison.OrdinalIgnoreCase))
    {
      data.diffuse_color = new Vector3 { x = 0.95f, y = 0.94f, z = 0.74f };
    }
    else
    {
      data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
    }
  }
}
