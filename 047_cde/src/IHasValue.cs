/// <summary>
/// Read-only generic Value, the base of both evented property interfaces.
/// </summary>
public interface IHasValue<T>
{
    T Value { get; }
}
