/// <summary>
/// Name provider, with an advanced variant that adds order and id strings.
/// </summary>
public interface IGotName
{
    string nameStr { get; }
}

public interface IGotNameAdvanced : IGotName
{
    string orderString { get; }
    string idString { get; }
}
