/*
 * An immutable pair that holds the value before a change and the value after it.
 */
#nullable enable
public readonly struct HistoryEvent<T>
{
    public readonly T OldValue;
    public readonly T NewValue;

    public HistoryEvent(T oldValue, T newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }
}
