// Written for the build: ralveto.scene.HiddenAttribute, the marker the scene/record classes put on
// members that are kept out of the serialised and displayed form.
using System;

namespace ralveto.scene
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = false)]
    public sealed class HiddenAttribute : Attribute
    {
    }
}
