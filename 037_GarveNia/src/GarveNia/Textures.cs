#region

using System;
using System.IO;
using amazon.lib;
using vim.Vimexp2;
using vimexp;

#endregion

namespace GarveNia;

/// <summary>
/// The texture id comes only from the file name, so two textures with the same name in different
/// folders share one id.
/// </summary>
public class TextureDesc : SceneTexture
{
    public TextureDesc(string texturePath)
    {
        path = texturePath;
        ulong fileNameHash = vim.Hash.Long(Path.GetFileName(path), 0);
        Id = vimexp.Utils.LongToGUID(fileNameHash, 0);
    }
}

public static class Textures
{
    // Partial path to Revit's built-in materials
    private static readonly string PartAutodeskMaterialPath = @"\Common Files\Autodesk Shared\Materials\";

    // C:\Program Files\Autodesk\Revit 2024
    // NOTE: On non-English Windows this folder is translated to native national language so we can't rely on it. Instead of that use Environment.GetFolderPath.
    private static readonly string ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    // C:\Program Files (x86)\Autodesk\Revit 2024
    private static readonly string ProgramFilesPath86 =
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    /// <summary>
    /// Checks the 64-bit Program Files folder first. If the shared materials folder is not there,
    /// the x86 folder is used, even when it is missing too.
    /// </summary>
    private static string ProgramFolder => Directory.Exists(Path.Combine(ProgramFilesPath, PartAutodeskMaterialPath.TrimStart('\\')))
        ? ProgramFilesPath
        : ProgramFilesPath86;

    // C:\Program Files\Autodesk\Revit 2024\Common Files\Autodesk Shared\Materials\Textures\2\Mats\HW 2.jpg

    public static string MaterialsFolder2
        => $"{ProgramFolder}\\Common Files\\Autodesk Shared\\Materials\\Textures\\2\\Mats\\";

    public static string MaterialsFolder1
        => $"{ProgramFolder}\\Common Files\\Autodesk Shared\\Materials\\Textures\\1\\Mats\\";

    public static string MaterialsFolder3
        => $"{ProgramFolder}\\Common Files\\Autodesk Shared\\Materials\\Textures\\3\\Mats\\";

    /// <summary>
    /// Returns vimexp.Guid.Empty when no texture file path can be resolved; otherwise the texture
    /// is added to the current scene.
    /// </summary>
    public static vimexp.Guid CreateTexture(string paths)
    {
        var realTexturePath = CommonUtils.TryGetRealPath(paths);
        realTexturePath = TryGetJpgTexture(realTexturePath);
        if (!string.IsNullOrEmpty(realTexturePath))
        {
            Log.WriteOnce("Texture path found: {0}", realTexturePath);
            return GetTextureGuid(realTexturePath!);
        }

        Log.WriteOnce("Texture path not found for: {0}", paths);
        return vimexp.Guid.Empty;
    }

    private static vimexp.Guid GetTextureGuid(string textureName)
    {
        var tx = new TextureDesc(textureName);
        DocumentStack.GetCurrentScene().Add(tx);
        return tx.Id;
    }

    /// <summary>
    /// A sibling .jpg with the same base name is preferred. If there is none, the input path is
    /// returned unchanged, and an empty or null path is passed through.
    /// </summary>
    private static string? TryGetJpgTexture(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        //  revit can't read from webp - switch it to jpg render is failed and diffusemap not translated
        var jpgPath = Path.ChangeExtension(path, ".jpg")!;
        if (File.Exists(jpgPath))
            return jpgPath;
        return path;
    }
}
