// Written for the build: the viewer's folder work: the size of a project's cache its gallery and project info
// ask for (047 ProjectItemHelperShared.RequestCacheSizeAsync, 044 ProjectInfoPopup.DataSizeUpdate) and the copy
// of its working folder to a new place (044 ChangeWorkingFolderProcess).
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using amazon.lib;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>Bytes under the project's cache folder (its reference path without the extension, as the
        /// gallery names the cache), all levels; 0 when there is none. Counted off the calling thread.</summary>
        public static Task<long> ProjectCacheSizeAsync(this vim.AppOp.Context context, ProjectReference reference)
        {
            var path = reference.FilePath;
            var dir = Path.HasExtension(path) ? path.Substring(0, path.Length - Path.GetExtension(path).Length) : path;
            return Task.Run(() => DirectorySize(context, dir, "", true, null, null), context.CancellationToken);
        }

        /// <summary>DirectoryCopy counted off the calling thread; files and folders with an extension in excludeExt stay behind.</summary>
        public static Task<ResultInfo> DirectoryCopyAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, string sourceDir, string destDir,
            bool overwrite, ICollection<string> excludeExt) =>
            Task.Run(() => DirectoryCopy(ctx, pr, sourceDir, destDir, overwrite, excludeExt, null));
    }
}
