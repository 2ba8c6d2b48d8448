/*
 * A static front to one shared LSingleton instance. RegisterS adds a visibility flag to it, and
 * OnChangedS subscribes or unsubscribes handlers on its change event.
 */
using System;

public class IGUIMsgWithScroll_VisibilityObserver : DynamicAnyPropsObserver
{
    static IGUIMsgWithScroll_VisibilityObserver instance => aux.LSingleton<IGUIMsgWithScroll_VisibilityObserver>.Instance;

    static public void RegisterS(IGetEventedProperty<bool> visibility) => instance.AddToAnyFlags(visibility);

    public static event Action<bool> OnChangedS
    {
        add { instance.OnChanged += value; }
        remove { instance.OnChanged -= value; }
    }
}
