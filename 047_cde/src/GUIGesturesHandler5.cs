/*
 * Decides whether a pointer position falls on registered UI pieces, so that gestures there are
 * consumed instead of reaching what lies beneath. Awake copies the serialized containers, canvases
 * and graphics into runtime lists, and the Add methods can extend those lists later. Every gesture
 * entry point, including the explicit IGestureHandler2 members, ends in IsConsumed, which walks
 * the three runtime lists. Drag, pan and finish calls do nothing, so blocking is settled only when
 * a gesture starts. The static helpers compare the blocker lists with parallel lists of saved
 * object paths and log errors when entries have gone missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using aux;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// With ExecuteInEditMode, Awake also runs in the editor, so the runtime lists are built outside
/// play mode as well.
/// </summary>
[ExecuteInEditMode]
public class GUIGesturesHandler5 : MonoBehaviour, IGestureHandler, IGestureHandler2
{
	/// <summary>
	/// Runtime lists read by IsConsumed. They are not serialized, so they start empty and are
	/// rebuilt on every Awake.
	/// </summary>
	[NonSerialized] private List<RectTransform> runtimeblockContainers = new();
	[NonSerialized] private List<Graphic> runtimeblockGraphics = new();
	[NonSerialized] private List<CanvasToTransform> runtimeblockCanvases = new();
    
	/// <summary>
	/// Each saved-names list is meant to run parallel to the blocker list above it, with entry i
	/// naming blocker i; CheckSavedBlockers relies on that index pairing.
	/// </summary>
	[SerializeField] protected List<RectTransform> blockContainers;
	[SerializeField] private List<string> savedNames;

	[SerializeField] protected List<Graphic> graphicBlockers;
	[SerializeField] private List<string> savedGraphicNames;
    
	[SerializeField] protected List<Canvas> blockCanvases;
	[SerializeField] private List<string> savedCanvasNames;

	/// <summary>
	/// When false, IsConsumed returns false at once, so every gesture passes through this handler.
	/// </summary>
	[NonSerialized]
	public bool IsEnabled = true;

	/// <summary>
	/// Null serialized lists are replaced with empty ones before the loops, so the foreach calls
	/// cannot throw. Null entries are dropped by the Add methods rather than here.
	/// </summary>
	protected virtual void Awake()
	{
		if(blockContainers == null)
		{
			blockContainers = new List<RectTransform>();
		}
		if(blockCanvases == null)
		{
			blockCanvases = new List<Canvas>();
		}
		if(graphicBlockers == null)
		{
			graphicBlockers = new List<Graphic>();
		}
		if(savedNames == null)
		{
			savedNames = new List<string>();
		}
		if(savedCanvasNames == null)
		{
			savedCanvasNames = new List<string>();
		}
		if(savedGraphicNames == null)
		{
			savedGraphicNames = new List<string>();
		}
		foreach( var containerTransform in blockContainers)
		{
			AddBlocker(containerTransform);
		}
		foreach( var canvas in blockCanvases)
		{
			AddCanvasBlocker(canvas);
		}
		foreach (var graphicBlocker in graphicBlockers)
		{
			AddGraphicBlocker(graphicBlocker);
		}
	}

	/// <summary>
	/// A null rect is ignored. Duplicates are kept, and a duplicate only repeats the same hit test.
	/// </summary>
	public void AddBlocker(RectTransform rect)
	{
		if(rect != null)
			runtimeblockContainers.Add(rect);
	}
    
	public void AddCanvasBlocker(Canvas canvas)
	{
		if(canvas == null)
		{
			return;
		}
		// The canvas is registered only when its transform is a RectTransform. The pair is cached
		// so IsConsumed does not repeat the cast on each test.
		if(canvas.gameObject.transform is RectTransform rt)
		{
			runtimeblockCanvases.Add(new CanvasToTransform{canvas = canvas, rectTransform=rt});
		}
	}

	public void AddGraphicBlocker(Graphic graphic)
	{
		if(graphic != null)
			runtimeblockGraphics.Add(graphic);
	}
	/// <summary>
	/// The zoom or wheel amount is ignored. The gesture is consumed only when its center lies over
	/// a blocker.
	/// </summary>
	public bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}
	public bool Wheel( Vector2 center, float value )
	{
		return IsConsumed(center);
	}
	
	public bool BlockMouseDown(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	/// <summary>
	/// A consumed hover also sets the cursor to eNONE, so the cursor chosen by a handler underneath
	/// does not show through the UI.
	/// </summary>
	public bool Hover(Vector2 mouse)
	{
		if (IsConsumed(mouse))
		{
			CursorManager.SetCursor( CursorManager.CURSOR.eNONE );

			return true;
		}

		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return IsConsumed(mouseFrom);
	}

	/// <summary>
	/// Nothing happens here, because DragStart already decided whether this handler owns the drag.
	/// </summary>
	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
	}

	bool IGestureHandler2.RightClick(Vector2 mouse)
	{
		return IsConsumed( mouse );
	}

	bool IGestureHandler2.PressPrimary(Vector2 mouse)
	{
		return Press( mouse );
	}

	void IGestureHandler2.PressUpPrimary()
	{
	}

	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
	{ 
		return DragStart( mouseFrom, delta );
	}

	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
	{
		Drag( mouseFrom, delta );
	}

	void IGestureHandler2.FinishPan()
	{
		// A pan always ends as not canceled. Only the secondary drag passes a real cancel flag.
		FinishDrag(false);
	}

	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{ 
		return DragStart( mouseFrom, delta );
	}

	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		Drag( mouseFrom, delta );
	}

	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
		FinishDrag(canceled);
	}

	public void FinishDrag(bool canceled)
	{
	}

	/// <summary>
	/// Returns true at the first hit, checking containers, then canvases, then graphics. Empty
	/// lists give false.
	/// </summary>
	private bool IsConsumed(Vector2 mouse)
	{
		if(IsEnabled == false) { return false; }
        
		// The local function captures the variable mouse rather than its value, so every test sees
		// the converted point assigned on the next lines.
		bool IsMouseOver(RectTransform rectTransform)
		{
			return UnityHelpersShared.RectangleContainsScreenPoint(rectTransform, mouse);
		}

		mouse = UnityHelpersShared.AdoptUIToScreen(mouse);
		foreach (var containerRect in runtimeblockContainers)
		{
			// A container counts only while active in the hierarchy, a canvas only while its
			// Canvas component is enabled, and a graphic only when it is a raycast target and
			// active.
			if (IsMouseOver(containerRect) && containerRect.gameObject.activeInHierarchy)
			{
				return true;
			}
		}
		
		foreach (var canvasRect in runtimeblockCanvases)
		{
			if (canvasRect.canvas.enabled && IsMouseOver(canvasRect.rectTransform))
			{
				return true;
			}
		}
        
		foreach (var graphicRect in runtimeblockGraphics)
		{
			if (graphicRect.raycastTarget && IsMouseOver(graphicRect.rectTransform) && graphicRect.gameObject.activeInHierarchy)
			{
				return true;
			}
		}
        
		return false;
	}

	/// <summary>
	/// Because of Conditional, calls to this method are dropped unless UNITY_EDITOR is defined. It
	/// gathers the parent canvases, including inactive ones, into a pooled list that the using
	/// statement returns. It logs once, at the first disabled canvas.
	/// </summary>
	[Conditional("UNITY_EDITOR")]
	internal static void CheckTarget(GameObject target)
	{
		using var pooledCanvases = CollectionPool<List<Canvas>, Canvas>.Get(out var parCanvases);
		target.GetComponentsInParent(true, parCanvases);
		foreach (var canvas in parCanvases)
		{
			if (canvas.enabled == false)
			{
				var goName = target.transform.FullName();
				var canvName = canvas.transform.FullName();
				Debug.LogError($"Object {goName} is blocking Gestures, but is not visible due disabled Canvas {canvName}", target);
				break;
			}
		}
	}
	/// <summary>
	/// Logs one error per null blocker, naming it by the saved path at the same index. If the
	/// counts differ, the index pairing cannot be trusted, so a single count error is logged
	/// instead.
	/// </summary>
	private static void CheckSavedBlockers<T>(List<T> blockers, List<string> savedNames, string pathToGameObject)
	{
		// paranoia checks
		if(blockers.Count == savedNames.Count)
		{
			for( int i=0;i < blockers.Count;++i)
			{
				if( blockers[ i ] == null )
				{
					Debug.LogError( $"Gesture blocker is missing: {savedNames[i]}. GameObject path: {pathToGameObject}" );
				}
			}
		}
		else
		{
			Debug.LogError( $"Blockers count is not equal to names count. Blockers: {blockers.Count}; Names: {savedNames.Count}. GameObject path: {pathToGameObject}" );
		}
	}
	/// <summary>
	/// Rebuilds the names only when the counts differ, so names that already match in count are
	/// kept. A null blocker gets an empty string, so the indices stay aligned with the blockers.
	/// </summary>
	private static void FillSavedNames<T>(List<string> savedNames, List<T> blockers, Func<T, Transform> toTransform)
	{
		// paranoia checks
		if(savedNames.Count != blockers.Count)
		{
			savedNames.Clear();
			for( int i=0;i < blockers.Count;++i)
			{
				if( blockers[ i ] != null )
				{
					savedNames.Add(toTransform(blockers[i]).FullName());
				}
				else
				{
					savedNames.Add("");
				}
			}
		}
	}

	private struct CanvasToTransform
	{
		public Canvas canvas;
        public RectTransform rectTransform;
	}
}
