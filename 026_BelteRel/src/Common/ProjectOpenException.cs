/*
 * Exception for a project that failed to open. It keeps the project name, defaulting to "Unknown
 * project", and the one-argument form formats the open-error resource.
 */
using System;
using PellaTia;

namespace BelteRel.Common
{
    public class ProjectOpenException : Exception
    {
        public string ProjectName { get; }

        public ProjectOpenException(string projectName, string message, Exception inner = null) : base(message, inner)
        {
            ProjectName = projectName ?? "Unknown project";
        }

        public ProjectOpenException(string projectName) : this(
            projectName,
            string.Format(Resources.ConsoleCommandsMessageProjectOpenError, projectName ?? "Unknown project"))
        { }
    }
}
