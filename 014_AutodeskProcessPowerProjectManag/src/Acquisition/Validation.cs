/*
 * Declares validation contracts: a project-aware check with a nullable result, a plain boolean
 * check, and combinable option flags.
 */
using System;

namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    public interface IProjectValidatable
    {
        bool? Validate(Project context, ValidationOptions options);
    }

    public interface IValidatable
    {
        bool Validate(ValidationOptions options);
    }

    [Flags]
    public enum ValidationOptions
    {
        Default = 0,
        Writable = 1,
    }
}
