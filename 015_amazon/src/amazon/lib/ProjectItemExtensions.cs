/*
 * Decides whether a project item is at least the current project class version: valid cloud items
 * are judged by their cloud version, others by their cached version, and null counts as no.
 */
using static amazon.lib.RevisionControl;

namespace amazon.lib
{
    public static class ProjectItemExtensions
    {
        public static bool IsV5Project(this ProjectItem projectItem)
        {
            if (projectItem == null)
            {
                return false;
            }
            
            var isNewCloudProject = projectItem.IsCloud && projectItem.IsValidCloud;
            var projectVersion = isNewCloudProject ? projectItem.CloudVersion : projectItem.CacheVersion;
            var isOldProject = string.Compare(projectVersion, ralveto.ProjectParams.ClassVersion) < 0;
            return !isOldProject;
        }
    }
}
