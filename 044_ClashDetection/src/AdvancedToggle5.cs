/// <summary>
/// Toggle carrying typed data; SetData ignores its input and GetData returns default(T) unless a
/// subclass overrides them.
/// </summary>
public class AdvancedToggle5<T> : ui5.ButtonToggle5
{
    public virtual void SetData(T data)
    {
    }

    public virtual T GetData()
    {
        return default;
    }
}
