/*
 * Picks a project's display title: a loading text until the provider finishes, then the item's
 * title, or an inaccessible text when item or title is null.
 */
using static amazon.lib.RevisionControl;

namespace Scheduler.Library.Extensions
{
    public static class ProjectItemExtensions
    {
        public static string TryGetProjectTitle(this ProjectItemProvider provider)
        {
            if (!provider.IsFinished)
            {
                return PellaTia.Resources.LoadingProject;
            }

            return provider.ProjectItem?.Title ?? PellaTia.Resources.ProjectInaccessible;
        }
    }
}
