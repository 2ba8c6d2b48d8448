/*
 * Forwards 3D gesture calls to a handler that the extract delegate takes from the Singleton<T>
 * instance. The instance is looked up lazily and cached once Singleton<T> reports that it exists.
 * Before that, bool calls return false and void calls do nothing, so the wrapper can be registered
 * before the singleton is created.
 */
using UnityEngine;
using aux;
public sealed class LazySingletonGestureHandler<T> : IGestureHandler3D where T : MonoBehaviour
{
	public delegate IGestureHandler3D ExtractFromInstance(T instance);

	private readonly ExtractFromInstance extractFunction;

	public LazySingletonGestureHandler(ExtractFromInstance extractFunc)
	{
		extractFunction = extractFunc;
	}

	/// <summary>
	/// After the first successful lookup, hasInstance stays true and the cached instance is reused
	/// without checking Singleton&lt;T&gt; again.
	/// </summary>
	private T cachedInstance;
	private bool hasInstance;

	private bool TryGetHandler(out IGestureHandler3D handler)
	{
		if (!hasInstance && Singleton<T>.IsInstantiated())
		{
			cachedInstance = Singleton<T>.Instance;
			hasInstance = true;
		}

		if (hasInstance)
		{
			// The extract delegate runs on every call, so the handler it returns may change from
			// one call to the next. Only the instance is cached.
			handler = extractFunction(cachedInstance);
			return true;
		}

		handler = null;
		return false;
	}

	public bool BlockMouseDown(Vector2 lastMouseDownPos)
	{
		// Short-circuit && means the handler is called only when one was obtained.
		return TryGetHandler(out var handler) && handler.BlockMouseDown(lastMouseDownPos);
	}

	public bool Click(Vector2 mouse)
	{
		return TryGetHandler(out var handler) && handler.Click(mouse);
	}

	public bool PressPrimary(Vector2 mouse, bool afterDoubleTap)
	{
		return TryGetHandler(out var handler) && handler.PressPrimary(mouse, afterDoubleTap);
	}

    
	public void PressUpPrimary()
	{
		if (TryGetHandler(out var handler))
			handler.PressUpPrimary();
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return TryGetHandler(out var handler) && handler.DoubleClick(mouse);
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta, bool afterDoubleTap)
	{
		return TryGetHandler(out var handler) && handler.DragStart(mouseFrom, delta, afterDoubleTap);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (TryGetHandler(out var handler))
			handler.Drag(mouseFrom, delta);
	}

	public void FinishDrag(bool canceled)
	{
		if (TryGetHandler(out var handler))
			handler.FinishDrag(canceled);
	}

	public bool PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return TryGetHandler(out var handler) && handler.PanStart(mouseFrom, delta);
	}

	public void Pan(Vector2 mouseFrom, Vector2 delta)
	{
		if (TryGetHandler(out var handler))
			handler.Pan(mouseFrom, delta);
	}

	public void FinishPan()
	{
		if (TryGetHandler(out var handler))
			handler.FinishPan();
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return TryGetHandler(out var handler) && handler.ZoomGesture(center, value);
	}
}
