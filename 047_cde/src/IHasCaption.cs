/// <summary>
/// Exposes a read-only Caption string.
/// </summary>
public interface IHasCaption
{
    string Caption { get; }
}
