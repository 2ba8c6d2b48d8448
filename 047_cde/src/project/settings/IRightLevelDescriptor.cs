/*
 * Identifies a right level by int Id and Name, with an editable ModifieredName and an IsAssignable
 * flag; being IEquatable, implementers define what makes two descriptors equal.
 */
using System;

namespace project.settings
{
    public interface IRightLevelDescriptor : IChangeable, IEquatable<IRightLevelDescriptor>
    {
        int    Id                { get; }
        string Name              { get; }
        string ModifieredName    { get; set; }
        bool   IsAssignable      { get; }
    }
}
