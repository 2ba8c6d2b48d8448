// Written for the build: ralveto.Utils.GetImporterAppIdByFileName, the importer of a model file
// by its extension (callers: db.Model.CadId and the import dialogs of several parts). Built with
// the 033 cluster, which holds vim.HostApp.
using System.IO;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>
        /// The importer that reads a model file, by its extension (the import file filters:
        /// IFC, FBX, OBJ and the point clouds that share it, RVM, glTF, 12d XML, SVF); Unknown for
        /// any other file, such as a CAD plugin's own model.
        /// </summary>
        public static global::vim.HostApp.Id GetImporterAppIdByFileName(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "ifc": return global::vim.HostApp.Id.ImportIFC;
                case "fbx": return global::vim.HostApp.Id.ImportFBX;
                case "obj":
                case "rcp": case "rcs":
                case "fls": case "fws": case "lsproj": case "las": case "laz": return global::vim.HostApp.Id.ImportOBJ;
                case "rvm": return global::vim.HostApp.Id.ImportRVM;
                case "gltf": case "glb": return global::vim.HostApp.Id.ImportGLTF;
                case "12dxml": return global::vim.HostApp.Id.Import12d;
                case "svf": return global::vim.HostApp.Id.ImportSVF;
                default: return global::vim.HostApp.Id.Unknown;
            }
        }
    }
}
