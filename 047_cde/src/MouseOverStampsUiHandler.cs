/*
 * Answers whether a pointer position is over any registered UI by asking handlers whether they
 * block mouse down. Top-level blockers are asked before the stamps UI handlers, and the first
 * handler that answers true ends the search.
 */
using System.Collections.Generic;
using UnityEngine;

public class MouseOverStampsUiHandler
{
	private readonly List<IGestureHandler2> stampsUiGestureHandlers;
	private readonly List<IGestureHandler2> topLevelBlockers = new();
    
	public MouseOverStampsUiHandler(List<IGestureHandler2> stampsUiGestureHandlers)
	{
		// The caller's list reference is stored, not a copy, so handlers the caller adds later are
		// also asked.
		this.stampsUiGestureHandlers = stampsUiGestureHandlers;
	}

	public void AddTopLevelBlocker(IGestureHandler2 handler)
	{
		topLevelBlockers.Add(handler);
	}

	public bool IsMouseOverAnyUi(Vector2 mouse)
	{
		return IsMouseOverTopLevelBlocker(mouse)
		       || IsMouseOverStampsUi(mouse);
	}
    
	public bool IsMouseOverTopLevelBlocker(Vector2 mouse)
	{
		return AnyBlocksMouseDown(topLevelBlockers, mouse);
	}
	public bool IsMouseOverStampsUi(Vector2 mouse)
	{
		return AnyBlocksMouseDown(stampsUiGestureHandlers, mouse);
	}

	/// <summary>
	/// Any stops at the first true, so later handlers are not called. An empty list gives false.
	/// </summary>
	private bool AnyBlocksMouseDown(IEnumerable<IGestureHandler2> handlers, Vector2 mouse)
	{
		return System.Linq.Enumerable.Any(handlers, (handler) =>
		{
			return handler.BlockMouseDown(mouse);
		});
	}
}
