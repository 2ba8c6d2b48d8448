/*
 * Tracks whether the features controller's current screen equals the target, raising OnChanged
 * only when that answer flips; Value starts false.
 */
using System;
using application.logic;
using aux;

public class StateObserver : IGetEventedProperty<bool>, IHasValue<bool>
{
    public event Action<bool> OnChanged;
    public bool Value { get; private set; }

    private ScreensEnum target;

    public StateObserver(ScreensEnum target)
    {
        this.target = target;
        Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
    }

    private void ProcessStateChanging(ScreensEnum arg1, ScreensEnum to)
    {
        var prev = Value;
        Value = to == target;
        if (prev != Value)
            OnChanged?.Invoke(Value);
    }
}
