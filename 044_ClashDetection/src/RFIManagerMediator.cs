/*
 * Adapts an RfiManager record to INamed by forwarding its id and name; equality is by reference
 * only.
 */
using System;
using static amazon.lib.MarkerWebAPI;
using ui5;
using amazon.lib;

/// <summary>
/// Wrapper around RFI managers exposing them as named items
/// </summary>
public sealed class RFIManagerMediator : INamed, IEquatable<INamed>
{
    /// <summary>
    /// Shared instance with a null id; because Equals compares references, only this exact object
    /// equals it.
    /// </summary>
    public static readonly RFIManagerMediator DefaultManager = new RFIManagerMediator(new RfiManager { id = null, name = "Default RFI Manager" });

    private readonly RfiManager rawData;

    public RFIManagerMediator(RfiManager manager)
    {
        rawData = manager;
    }

    public long? Id => rawData.id;
    public string Title => rawData.name;

    public bool Equals(INamed other)
    {
        return ReferenceEquals(this, other);
    }
}
