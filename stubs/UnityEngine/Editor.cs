// Stand-in for UnityEditor (the editor-only assembly): the attribute the viewer's test helper carries.
using System;

namespace UnityEditor
{
    /// <summary>Runs the class's static constructor when the editor loads; outside the editor it does nothing.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute
    {
    }
}
