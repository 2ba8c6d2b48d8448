// Written from its callers: marks a view class for the inspector checks and its serialized fields
// ([DAMkit(true)]: the field must be assigned; Help: a note shown with the field).
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public sealed class DAMkitAttribute : Attribute
{
    public DAMkitAttribute(bool required = false)
    {
        Required = required;
    }

    public bool Required { get; }

    public string Help { get; set; }
}
