/*
 * Exception for a project that could not be opened because it is locked. A null name falls back to
 * "Unknown project", and the short constructor builds its message from the locked-error resource.
 */
using System;
using PellaTia;

namespace BelteRel.Common
{
    public class ProjectLockedException : Exception
    {
        public string ProjectName { get; }

        public ProjectLockedException(string projectName, string message, Exception inner = null) : base(message, inner)
        {
            ProjectName = projectName ?? "Unknown project";
        }

        public ProjectLockedException(string projectName) : this(
            projectName,
            string.Format(Resources.ConsoleCommandsMessageProjectLockedError, projectName ?? "Unknown project"))
        { }
    }
}
