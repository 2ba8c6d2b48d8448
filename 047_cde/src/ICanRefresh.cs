/// <summary>
/// Anything that can be asked to refresh through one CallRefresh call.
/// </summary>
public interface ICanRefresh
{
    void CallRefresh();
}
