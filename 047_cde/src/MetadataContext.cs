/// <summary>
/// Holds one settable IsRunTest value, typed as object, and nothing else.
/// </summary>
internal class MetadataContext
{
    public object IsRunTest { get; set; }
}
