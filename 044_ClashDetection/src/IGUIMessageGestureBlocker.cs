/// <summary>
/// Singleton gesture blocker built on BoolGestureBlocker, using the shared
/// IGUIMsg_VisibilityObserver as its source.
/// </summary>
public class IGUIMessageGestureBlocker : BoolGestureBlocker
{
	public static IGestureHandler2 Instance
	{
		get
		{
			return aux.LSingleton<IGUIMessageGestureBlocker>.Instance;
		}
	}

	public IGUIMessageGestureBlocker()
		: base(aux.LSingleton<IGUIMsg_VisibilityObserver>.Instance) { }
}
