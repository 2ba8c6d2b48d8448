/*
 * Resolves AutoCAD material textures to image files, registers them on the current scene and
 * returns the texture GUID. Diffuse maps use the image file's source path, and wood textures map
 * to one fixed image name; bump maps are used only when they come from image files. A path is
 * resolved by trying the given path, then the drawing's folder, then three shared Autodesk
 * material folders. When nothing is found, the empty path yields Guid.Empty and no texture is
 * added.
 */
using Autodesk.AutoCAD.GraphicsInterface;
using vimexp;

namespace Evvirel
{
#pragma warning disable 8632
    internal class Textures
    {
        /// <summary>
        /// A 64-bit process, or a 32-bit process where PROCESSOR_ARCHITEW6432 is set, reads
        /// ProgramFiles(x86); any other process reads ProgramFiles.
        /// </summary>
        private static string ProgramFolder
        {
            get

            {
                if (8 == System.IntPtr.Size

                    || (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                    return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                return System.Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        public static string MaterialsFolder2
        {
            get => ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\";
        }

        public static string MaterialsFolder1
        {
            get => ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\";
        }

        public static string MaterialsFolder3
        {
            get => ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\";
        }

        /// <summary>
        /// Image-file diffuse maps use their source file, wood textures use one fixed image looked
        /// up by name, and any other map type gives Guid.Empty.
        /// </summary>
        public static Guid GetDiffTexture(Autodesk.AutoCAD.DatabaseServices.Material acad_mat)
        {
            if (acad_mat.Diffuse.Map.Texture is ImageFileTexture img)
            {
                return AddTexture(GetTexturePath(img.SourceFileName));
            }
            else if (acad_mat.Diffuse.Map.Texture is WoodTexture)
            {
                return AddTexture(GetTexturePath("Woods - Plastics.Finish Carpentry.Wood.Red Birch.jpg"));
            }

            return Guid.Empty;
        }

        public static Guid GetBumpTexture(Autodesk.AutoCAD.DatabaseServices.Material acad_mat)
        {
            if (acad_mat.Bump.Texture is ImageFileTexture img)
            {
                return AddTexture(GetTexturePath(img.SourceFileName));
            }
            
            return Guid.Empty;
        }

        /// <summary>
        /// Lookup order is the path as given, then the file name in the drawing's folder, then
        /// shared material folders 2, 1 and 3; the empty string means the file was not found.
        /// </summary>
        private static string GetTexturePath(string value)
        {
            if (System.IO.File.Exists(value))
            {
                return value;
            }
            else
            {
                string name = System.IO.Path.GetFileName(value);
                if (System.IO.File.Exists(System.IO.Path.Combine(Export.m_dwg_file_path, name)))
                {
                    return System.IO.Path.Combine(Export.m_dwg_file_path, name);
                }

                if (System.IO.File.Exists(MaterialsFolder2 + name))
                {
                    return MaterialsFolder2 + name;
                }
                else if (System.IO.File.Exists(MaterialsFolder1 + name))
                {
                    return MaterialsFolder1 + name;
                }
                else if (System.IO.File.Exists(MaterialsFolder3 + name))
                {
                    return MaterialsFolder3 + name;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// An empty path from a failed lookup returns Guid.Empty without adding anything; otherwise
        /// each call creates and adds a new TextureDesc.
        /// </summary>
        public static Guid AddTexture(string texture_path)
        {
            if (!string.IsNullOrEmpty(texture_path))
            {
                var tex = new TextureDesc(texture_path);
                Export.sceneManager.CurrentScene.Add(tex);
                return tex.Id;
            }

            return Guid.Empty;
        }
    }
}
#pragma warning restore 8632
