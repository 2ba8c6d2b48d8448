/*
 * Whenever the property changes to something other than its construction-time value, a reset back
 * to that value is scheduled. Subclasses pick the wait by implementing DelayImpl.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

#nullable enable
public abstract class AutoResetsPropertyBase<T> : EventedProperty<T>
{
    private readonly T resetToValue;

    public AutoResetsPropertyBase(T defaultValue, IEqualityComparer<T>? comparer = default) : base(defaultValue,
        comparer)
    {
        resetToValue = defaultValue;
        OnChanged += RequestResetWithDelay;
    }

    protected abstract Task DelayImpl();

    private void RequestResetWithDelay(T value)
    {
        if (!EqualityComparer<T>.Default.Equals(resetToValue, value))
        {
            ResetValueAsync().HandleExceptions();
        }
    }

    private async Task ResetValueAsync()
    {
        try
        {
            await DelayImpl();
            // This assignment raises OnChanged again, but the new value equals resetToValue, so it
            // schedules no further reset.
            Value = resetToValue!;
        }
        catch (TaskCanceledException)
        {
        }
    }
}
