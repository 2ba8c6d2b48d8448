/*
 * Static helpers and extension methods for iGUI: text measurement with a shared GUIContent, and
 * visibility, activity and layer checks that walk up the container chain. It also provides line
 * placement, near-zero snapping of positions, and popup registration with several visibility
 * observers. The rest covers status-label updates for cloud projects, order-prefixed object names
 * and releasing textures.
 */
using System;
using System.Linq;
using aux;
using iGUI;
using ui.common;
using UnityEngine;

public static class iGUIHelper
{
    /// <summary>
    /// Reused by the string overload of CalculateHeight instead of creating a new GUIContent on
    /// each call.
    /// </summary>
    static GUIContent contetnCache = new GUIContent ();

    /// <summary>
    /// Collects every popup visibility property passed to the Register methods.
    /// </summary>
    public static AnyTrueProps hasVisiblePopup = new AnyTrueProps ();

	public static bool IsNullOrWhiteSpace (string s)
	{
		if (string.IsNullOrEmpty (s)) { return true; }
		if (string.IsNullOrEmpty (s.Trim ())) { return true; }

		return false;
	}

	/// <summary>
	/// Tries touch indices 0 to 4 in turn and keeps the first that GetTouch returns without
	/// throwing; returns false when there are no touches or all five throw.
	/// </summary>
	public static bool Touch (out Touch? touch)
	{	
		touch = null;

		if (Input.touchCount < 1) { return false; }

		try { touch = Input.GetTouch (0); }
		catch {
			try { touch = Input.GetTouch (1); }
			catch {
				try { touch = Input.GetTouch (2); }
				catch {
					try { touch = Input.GetTouch (3); }
					catch {
						try { touch = Input.GetTouch (4); }
						catch { return false; }
					}
				}
			}
		}

		return true;
	}

	public static float CalculateHeight (string text, GUIStyle style, float width)
	{
		contetnCache.text = text;
		return CalculateHeight (contetnCache, style, width);
	}

	public static float CalculateHeight (GUIContent content, GUIStyle style, float width)
	{
		if (content == null) { return 0; }
		if (style == null) { return 0; }

		return style.CalcHeight (content, width);
	}

	/// <summary>
	/// Builds a delegate in which action runs before callback; a null action returns callback
	/// unchanged.
	/// </summary>
	public static iGUIEventCallback InsertFirst (iGUIEventCallback callback, iGUIEventCallback action)
	{
		if (action == null) { return callback; }

		action += callback;
		return action;
	}

	/// <summary>
	/// Positions the line at end, with each coordinate within ±2 of zero snapped to 0. The length
	/// comes from the unsnapped vector and is at least twice the left border. Rotation is the
	/// vector's angle plus 180°. Example: start (0,0) and end (10,0) give width 10 (when the border
	/// is under 5) and rotation 180.
	/// </summary>
	public static void SetLinePosition (this iGUIPanel line, Vector2 start, Vector2 end)
	{
		var lineVector = (end - start);
		
		if (end.x >= -2f && end.x <= 2f) { 
			end.x = 0f;
		}
		
		if (end.y >= -2f && end.y <= 2f) {
			end.y = 0f;
		}
		
		line.setPosition (new Vector2 (end.x, end.y));
		line.style.fixedWidth = Math.Max (lineVector.magnitude, line.style.border.left * 2);

		line.rotation = 180 + Mathf.Atan2 (lineVector.y, lineVector.x) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Adds the element's layer to the layers of all its containers; a null element counts as 0.
	/// </summary>
	public static int Layer (this iGUIElement element)
	{
		if (element == null) { return 0; }

		return element.layer + (element.container == null ? 0 : element.container.Layer ());
	}

	/// <summary>
	/// Visible only if this element and every container up to the root are enabled.
	/// </summary>
	public static bool IsVisible (this iGUIElement element)
	{       
		if (element == null) { return false;}

		if (!element.enabled) { return false;}
			
		return element.container == null ? true : element.container.IsVisible ();
	}


	/// <summary>
	/// Like IsVisible, but any Area in the chain must also be Active.
	/// </summary>
	public static bool IsActive (this iGUIElement element)
	{       
		if (element == null) { return false;}

		if (!element.enabled) { return false;}

		var area = element as Area;
		if (area != null) {
			if (!area.Active) {
				return false;
			}
		}
		
		return element.container == null ? true : element.container.IsActive ();
	}

	/// <summary>
	/// Hides the label first and shows it again only when items are not yet posted and the project
	/// is a cloud project or none is loaded; it shows purple text when offline and blue text while
	/// delivering.
	/// </summary>
	public static void RefreshStatusText (iGUILabel statusText, bool existsNotPosted)
	{
		statusText.setEnabled (false);

		var _localModel = LoadedProject.Instance;
		if (_localModel != null && !_localModel.GetProjectReference ().IsCloudProject ()) {
			return;
		}

		if (existsNotPosted) {
		    if (!amazon.lib.Web.LastConnected) {
			    statusText.labelColor = ColorsDef.offlinePurple;
			    statusText.label.text = aux.UserText.MessageOffline;
				} else {
			    statusText.labelColor = ColorsDef.base_blue;
			    statusText.label.text = aux.UserText.MessageDelivering;
				}

		    statusText.setEnabled (true);
		}
	}

	/// <summary>
	/// Prepends a three-digit order and a dot; order 7 and name Row give 007.Row.
	/// </summary>
	public static void NameByOrder (GameObject go, int order)
	{
		go.name = string.Format ("{0:000}.{1}", order, go.name);			
	}
	
	/// <summary>
	/// Drops the first four characters, which is the prefix NameByOrder adds, then writes the new
	/// order; names shorter than four characters throw.
	/// </summary>
	public static void RenameByOrder (GameObject go, int order)
	{
		go.name = string.Format ("{0:000}.{1}", order, go.name.Substring (4));
	}

	public static void RegisterUI5Msg (this IGetEventedProperty<bool> visibleProp)
	{
		SuperTopToolbar.RegisterUI5Popup (visibleProp);
		hasVisiblePopup.Add (visibleProp);
	}

	public static void RegisterUI5MsgForStampToolbars (IGetEventedProperty<bool> visibleProp)
	{
		StampsModeBottomToolbar.RegisterUI5Popup (visibleProp);
		StampsModeBottomToolbar.RegisterUI5Popup (visibleProp);
		hasVisiblePopup.Add (visibleProp);
	}

	/// <summary>
	/// Adds the property to the shared popup set and the message visibility observer; it also
	/// registers the optional hotkey blocker and, when hasScroll is set, the scroll-aware observer.
	/// </summary>
	public static void RegisterIGUIMsg (this IGetEventedProperty<bool> visibleProp, bool hasScroll = false, input2.IToggleConsumer hotkeysComponent = null)
	{
		hasVisiblePopup.Add (visibleProp);
		IGUIMsg_VisibilityObserver.RegisterS (visibleProp);

		if (hotkeysComponent != null) {
			input2.Input2.Instance.RegisterBlocker (hotkeysComponent);
		}

		if (hasScroll) {
			IGUIMsgWithScroll_VisibilityObserver.RegisterS (visibleProp);
		}
	}

	public static void SetScrollsContainerPassive (this iGUIScrollView scrollView, bool passive)
	{
		// Affects every scroll view under this view's container, including this one.
		scrollView.container.gameObject.GetComponentsInChildren<iGUIScrollView> ().ToList ().ForEach (
		scroll => scroll.passive = passive);
	}

	/// <summary>
	/// Moves a coordinate within ±2 of zero to +2 or −2 in the direction of delta, or to 0 when
	/// delta is zero on that axis; pos (1, 5) with delta (−3, 0) becomes (−2, 5).
	/// </summary>
	public static void CheckDeltaPositionForSmallVaules (ref Vector2 pos, Vector2 delta)
	{
		if (pos.x >= -2f && pos.x <= 2f) { 
			if (delta.x > 0f) { pos.x = 2f; }
		    else if (delta.x < 0f) { pos.x = -2f; }
			else { pos.x = 0f; }

		}

		if (pos.y >= -2f && pos.y <= 2f) {
		    if (delta.y > 0f) { pos.y = 2f; return; }
		    if (delta.y < 0f) { pos.y = -2f; return; }
			pos.y = 0f;
		}
	}
	
	/// <summary>
	/// Snaps each coordinate within ±2 of zero to exactly 0.
	/// </summary>
	public static void CheckPositionForSmallVaules (ref Vector2 pos)
	{
		if (pos.x >= -2f && pos.x <= 2f) { 
			pos.x = 0f;
		}
		
		if (pos.y >= -2f && pos.y <= 2f) {
			pos.y = 0f;
		}

	}

	/// <summary>
	/// Calls UnUse on the image being replaced before assigning. With no target image the incoming
	/// texture gets UnUse instead, and a null texture falls back to defaulTexture.
	/// </summary>
	public static void RefreshGameObjectTexture (iGUIImage imgContent, Texture texture, Texture defaulTexture = null)
	{
		if (imgContent == null) {
		    if (texture != null) { texture.UnUse(); }
			return;
		}

		UnuseTexture (imgContent);
		imgContent.image = texture != null ? texture : defaulTexture;
	}

	/// <summary>
	/// Calls UnUse and then clears the reference, so a repeated call does nothing.
	/// </summary>
	public static void UnuseTexture (iGUIImage imgContent)
	{
	    if (imgContent == null) { return; }
		if (imgContent.image == null) { return; }
		
		imgContent.image.UnUse ();
		imgContent.image = null;
	}
}
