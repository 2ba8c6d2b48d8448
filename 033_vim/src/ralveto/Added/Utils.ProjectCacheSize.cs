// Written for the build: the size of a project's cache the viewer's gallery and project info ask for
// (047 ProjectItemHelperShared.RequestCacheSizeAsync, 044 ProjectInfoPopup.DataSizeUpdate).
using System.IO;
using System.Threading.Tasks;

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
    }
}
