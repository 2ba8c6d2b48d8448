/// <summary>
/// Static RegisterS adds a visibility flag to one shared LSingleton instance of this observer.
/// </summary>
public class IGUIMsg_VisibilityObserver : DynamicAnyPropsObserver
{
    static IGUIMsg_VisibilityObserver instance => aux.LSingleton<IGUIMsg_VisibilityObserver>.Instance;

    static public void RegisterS(IGetEventedProperty<bool> visibility) => instance.AddToAnyFlags(visibility);
}
