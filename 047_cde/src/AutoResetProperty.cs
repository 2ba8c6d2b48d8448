/*
 * A variant that waits a fixed number of milliseconds, using Task.Delay, before it resets the
 * value, instead of yielding twice.
 */
using System.Threading.Tasks;

#nullable enable
public sealed class AutoResetProperty<T> : AutoResetInTwoFramesProperty<T>
{
    private readonly int millisecondsDelay;

    public AutoResetProperty(T defaultValue, int millisecondsDelay) : base(defaultValue) =>
        this.millisecondsDelay = millisecondsDelay;

    protected override Task DelayImpl() => Task.Delay(millisecondsDelay);
}
