/*
 * Sets the property back to its default value after awaiting Task.Yield twice.
 */
using System.Threading.Tasks;

#nullable enable

public class AutoResetInTwoFramesProperty<T> : AutoResetsPropertyBase<T>
{
    public AutoResetInTwoFramesProperty(T defaultValue) : base(defaultValue)
    {
    }

    protected override async Task DelayImpl()
    {
        await Task.Yield();
        await Task.Yield();
    }
}
