// Written from its callers (clashes.ProjectMemberCollectionPresenter.WayOfSortingEnum): marks an enum
// member with the default (English) text of its label, the translation context and the id of the
// string in the translation table.
using System;

[AttributeUsage(AttributeTargets.Field)]
public sealed class LocalizeStringAttribute : Attribute
{
    public string DefValue { get; }
    public string Context { get; }
    public int RevistoId { get; }

    public LocalizeStringAttribute(string defValue, string context, int revistoId)
    {
        DefValue = defValue;
        Context = context;
        RevistoId = revistoId;
    }
}
