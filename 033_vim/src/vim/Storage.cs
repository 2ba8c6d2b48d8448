/*
 * Defines a storage base whose entry methods do nothing by default, plus a folder-based
 * implementation where each entry is a separate file beside the scene definition file. Open splits
 * the given path into folder and file name, then reads the scene definition through OpenEntry.
 * Create sets up a new, empty version 1.0 definition and, by default, wipes and recreates the
 * folder. Entry paths are resolved relative to that folder.
 */
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public abstract class Storage
    {
        public const string SceneDirName = ".scene/viewer/";
        public const string SceneFileName = "scene";
        public const string Scene3FileName = "scene3";
        /// <summary>
        /// Joins to ".scene/viewer/scene".
        /// </summary>
        public const string ScenePathName = Storage.SceneDirName + Storage.SceneFileName;

        public Scene3Def scene3Def { get; protected set; }

        /// <summary>
        /// By default there is no stream, and GetEntryFileInfo reports false with a null name and
        /// offset 0. Subclasses override only what they support.
        /// </summary>
        public virtual Stream CreateEntry(string path) { return null; }
        public virtual Stream OpenEntry(string path) { return null; }
        public virtual bool GetEntryFileInfo(string path, out string fullFileName, out long offset) {
            fullFileName = null;
            offset = 0;
            return false;
        }
        public virtual void Close() {
        }

        private object updateMonitor = new object();
    };

    public class FolderStorage3 : Storage
    {
        string folderPath { get; set; }
        string sceneFileName { get; set; }

        private FolderStorage3()
        {
        }

        public string EntryFullFileName(string path)
        {
            // Path.Combine returns path unchanged when it is rooted, so an absolute entry path is
            // used as is rather than placed under the folder.
            return Path.Combine(folderPath, path);
        }
        public override Stream CreateEntry(string path) {
            var fullPath = EntryFullFileName(path);
            return File.Create(fullPath);
        }

        public override Stream OpenEntry(string path)
        {
            Stream result = null;
            // result is set only if File.Open succeeds inside the lambda; otherwise it stays null.
            // FileShare.Read lets other readers open the same file but blocks writers.
            ralveto.Utils.TryIO(() =>
            {
                result = File.Open(EntryFullFileName(path),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read
                    );
            }, "FolderStorage3.OpenEntry", true);
            return result;
        }

        public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {
            // Each entry is a whole file, so it starts at offset 0. The method returns true
            // without checking that the file exists.
            fullFileName = EntryFullFileName(path);
            offset = 0;
            return true;
        }
        public override void Close()
        {
        }

        public static FolderStorage3 Open(string fullPathSceneDef)
        {
            var result = new FolderStorage3();
            // Example: "C:\proj\scene3" gives folderPath "C:\proj" and sceneFileName "scene3".
            result.folderPath = Path.GetDirectoryName(fullPathSceneDef);
            result.sceneFileName = Path.GetFileName(fullPathSceneDef);
            // The scene definition is read as an ordinary entry, so OpenEntry's folder mapping
            // applies to it too.
            using (var sd_stream = result.OpenEntry(result.sceneFileName))
            {
                result.scene3Def = Scene3Def.Deserialize(sd_stream);
            }
            return result;
        }

        public static FolderStorage3 Create(string fullPathSceneDef, bool clear=true)
        {
            var result = new FolderStorage3();
            result.folderPath = Path.GetDirectoryName(fullPathSceneDef);
            result.sceneFileName = Path.GetFileName(fullPathSceneDef);
            var sd = result.scene3Def = new Scene3Def();
            // With clear true, the whole folder holding the definition file is deleted
            // recursively, including any other files in it. With clear false, the folder is
            // neither cleared nor created.
            if (clear)
            {
                if (Directory.Exists(result.folderPath))
                {
                    Directory.Delete(result.folderPath, true);
                }
                Directory.CreateDirectory(result.folderPath);
            }
            // Only the in-memory definition is set up here; nothing is written to disk.
            sd.major_version = 1;
            sd.minor_version = 0;
            sd.blobs = new List<Blob3Def>();
            sd.trees = new List<Storage3Def>();
            sd.objs = new List<Storage3Def>();
            sd.fragments = new List<Storage3Def>();
            sd.materials = new List<Storage3Def>();
            sd.textures = new List<Storage3Def>();
            return result;
        }
    }
}
