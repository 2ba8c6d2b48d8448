// Written from its callers: marks a class or field the child-patch copy (the native clash structures) leaves out.
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field)]
public sealed class ChildPatchIgnoreAttribute : Attribute
{
}
