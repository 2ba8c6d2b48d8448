/// <summary>
/// Class with only a private get-only Name property and an empty constructor.
/// </summary>
public class IInputWindowConnector
{
    private string Name { get; }

    public IInputWindowConnector()
    {
    }
}
