
/// <summary>
/// Reports a message with a level and a description.
/// </summary>
public interface ILogger
{
    void Report(ralveto.MessageLevel level, string message, string description);
}
