/*
 * Supplies project preview images, keeping them in a process-wide dictionary keyed by project
 * reference, with a default icon as the fallback. A link without "://" is read as a local file
 * path. Any other link goes through the web helper's cached download, and the downloaded file is
 * read from disk.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using amazon.lib;
using SharedGui.Helpers;
using static amazon.lib.RevisionControl;
using ralveto;
using Web = amazon.lib.Web;

namespace SharedGui.Scheduler.Helpers;

public static class ProjectPreviewsCache
{
    /// <summary>
    /// Static and shared by all callers; nothing in this class removes entries.
    /// </summary>
    static Dictionary<ProjectReference, BitmapImage> ProjectsPreviewCache { get; } = new Dictionary<ProjectReference, BitmapImage>();
    static BitmapImage ProjectPreviewErr { get; } = new BitmapImage(new Uri(@"pack://application:,,,/SharedGui;component/Theme/Images/project_def_icon.png", UriKind.RelativeOrAbsolute));
    
    public static BitmapImage ProjectPreviewRequest(ProjectItem projectItem)
    {
        BitmapImage previewBitmap;
        if (ProjectsPreviewCache.TryGetValue(projectItem.Reference, out previewBitmap))
        {
            return previewBitmap;
        }
        
        BitmapImage syncBitmap = null;

        // An empty link is not cached, so it is checked again on every call.
        if (string.IsNullOrEmpty(projectItem.SmallPreviewLink))
        {
            return ProjectPreviewErr;
        }

        if (projectItem.SmallPreviewLink.IndexOf("://", StringComparison.Ordinal) < 0)
        {
            loadPath(projectItem.SmallPreviewLink);
        }
        else
        {
            Web.RequestCachedDowloadUrl(projectItem.SmallPreviewLink, (Result res, string path) =>
            {
                if (res == Result.Ok && !string.IsNullOrEmpty(path))
                {
                    loadPath(path);
                }
            });
        }
        
        // syncBitmap is set only if loadPath ran before this point. If the download callback fires
        // after the return, this call gets the default icon, but the image still lands in the
        // cache for the next request.
        return syncBitmap ?? ProjectPreviewErr;
        
        // Checks the cache again first, so a bitmap already stored for this reference is reused
        // rather than read from the file a second time.
        void loadPath(string path)
        {
            BitmapImage retrievedBitmap;
            if (ProjectsPreviewCache.TryGetValue(projectItem.Reference, out retrievedBitmap))
            {
                syncBitmap = retrievedBitmap;
                return;
            }
            
            syncBitmap = BitmapImageReader.FromFile(path);
            ProjectsPreviewCache[projectItem.Reference] = syncBitmap;
        }
    }
}
