/*
 * Resolves a texture file path, falling back to the shared material texture folders under Program
 * Files when the given path does not exist. The texture gets an id derived from its file name.
 */
using System;
using vim;
using amazon.lib;
using vimexp;
using System.IO;
using System.Drawing.Imaging;

namespace Evvirel
{
    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        public bool isValid = false;
        private static string ProgramFolder => Environment.GetEnvironmentVariable("ProgramFiles");

        private static string ProgramFolderX86 => Environment.GetEnvironmentVariable("ProgramFiles(x86)");

        /// <summary>
        /// Uses the Program Files folder when this subfolder exists there, and otherwise returns
        /// the x86 folder without checking that it exists.
        /// </summary>
        public static string MaterialsFolder2 { get {
                string s = @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\";
                if (Directory.Exists(ProgramFolder + s)) return ProgramFolder + s;
                return ProgramFolderX86 + s;
            }
        }

        public static string MaterialsFolder1 { get {
                string s = @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\";
                if (Directory.Exists(ProgramFolder + s)) return ProgramFolder + s;
                return ProgramFolderX86 + s;
            }
        }
        public static string MaterialsFolder3 { get {
                string s = @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\";
                if (Directory.Exists(ProgramFolder + s)) return ProgramFolder + s;
                return ProgramFolderX86 + s;
            }
        }


        public TextureDesc(string _path)
        {
            this.path = _path;
            String filename;
            // The search order is the given path, then folders 1, 3 and 2, looked up by file name
            // alone. If none holds the file, isValid stays false, Id is not set and path keeps the
            // last folder tried.
            if (!File.Exists(path)) {
                filename = Path.GetFileName(_path);
                path = Path.Combine(MaterialsFolder1, filename);
                if (!File.Exists(path)) {
                    path = Path.Combine(MaterialsFolder3, filename);
                    if (!File.Exists(path)) {
                        path = Path.Combine(MaterialsFolder2, filename);
                        if (!File.Exists(path)) {
                            Log.Write("Can't find texture by path:{0}", _path);
                            return;
                        }
                    }
                }
            }
            // The id hashes only the file name, so the same file found in different folders gets
            // the same id.
            this.Id = vimexp.Utils.LongToGUID(vim.Hash.Long(Path.GetFileName(path)), 0);
            this.isValid = true;
        }
    }
}
