/*
 * A boolean property whose Value and OnChanged come from an AnyTrueProps that starts with no
 * flags. AddToAnyFlags adds more flags to it later.
 */
using System;
using aux;

public class DynamicAnyPropsObserver : IGetEventedProperty<bool> {
    private AnyTrueProps flagsAny = new AnyTrueProps(Array.Empty<IGetEventedProperty<bool>>());

    public bool Value => flagsAny.Value;

    public event Action<bool> OnChanged {
        add { flagsAny.OnChanged += value;  }
        remove { flagsAny.OnChanged -= value;  }
    }

    public void AddToAnyFlags(IGetEventedProperty<bool> visibility) {
        flagsAny.Add(visibility);
    }
}
