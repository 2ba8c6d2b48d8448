/// <summary>
/// Single-method contract for something that is started by calling Go.
/// </summary>
public interface IGoState
{
    void Go();
}
