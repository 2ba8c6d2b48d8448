/*
 * Exception for a project that cannot be found. A null name becomes "Unknown project", and the
 * single-argument constructor formats the not-found resource message with that name.
 */
using System;
using PellaTia;

namespace BelteRel.Common
{
    public class ProjectNotFoundException : Exception
    {
        public string ProjectName { get; }

        public ProjectNotFoundException(string projectName, string message, Exception inner = null) : base(message, inner)
        {
            ProjectName = projectName ?? "Unknown project";
        }

        public ProjectNotFoundException(string projectName) : this(
            projectName,
            string.Format(Resources.ConsoleCommandsMessageProjectNotFoundError, projectName ?? "Unknown project"))
        { }
    }
}
