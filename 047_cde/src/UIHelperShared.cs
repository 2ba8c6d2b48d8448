/*
 * Static Unity UI helpers: per-frame cached checks of whether the pointer, touches or an input
 * field engage the EventSystem, RectTransform and ScrollRect geometry, cubic easing, shift-click
 * range toggling, list diffing through an isExist flag, hyperlink detection, hotkey trigger and
 * tooltip text, and an animated dots string. The hover and input-field properties keep their
 * results in static fields keyed by Time.frameCount, so they compute at most once per frame, and
 * the two-frame input-field flag only advances when it is read. The ScrollRect offset getters and
 * setters all build on HeightDifference. The CheckNewAndDeleted overloads wrap plain lists in
 * ElementsHolderList so that one loop serves both lists and holders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using aux;
using input2;
using ui6;
using vim;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using System.Text.RegularExpressions;
using System.Linq;
using UnityEngine.EventSystems;
using Color = UnityEngine.Color;

public static class UIHelperShared
{
	public static readonly string urlRegexPattern = @"(?<hyperLink>\b((http|https)://|www\.)[^ |^\n|^<|^>|^']+\b)";

	/// <summary>
	/// Also matches file links. The negative lookbehind rejects a match preceded by an opening
	/// color tag with no other '&lt;' in between, so text already wrapped by
	/// ConvertUrlsMatchDelegate is not wrapped twice.
	/// </summary>
	private static readonly Regex hyperLinkRegex = new Regex(@"(?<!<\s*(?:color)\b[^<]*)(\b((http|https|file)://|www\.)[^ |^\n]+\b)",
	                                                         RegexOptions.IgnoreCase);

	private static readonly Regex urlRegex       = new Regex(urlRegexPattern, RegexOptions.IgnoreCase);
	private static readonly Regex fileRegex      = new Regex(@"(?<hyperLink>\b((file)://)[^ |^\n]+\b)", RegexOptions.IgnoreCase);

	/// <summary>
	/// Lazy .*? stops at the first closing quote, so a quoted file path may contain spaces; the
	/// match includes both quote characters.
	/// </summary>
	private static readonly Regex fileInDoubleQuatesRegex = new Regex("\"file://.*?\"", RegexOptions.IgnoreCase);
	
	/// <summary>
	/// Starts at -1 so the first read in any frame, including frame 0, computes the value.
	/// </summary>
	private static int IsAnyElementHoveredFrame = -1;
	private static bool IsAnyElementHoveredCached;
	
	/// <summary>
	/// Holds the focus state sampled in the previous frame in which
	/// IsSomeInputFieldFocusedLastTwoFrames was read; the field below holds the newest sample.
	/// </summary>
	private static bool _isSomeInputFieldFocusedLastTwoFrames;
	private static bool _isSomeInputFieldFocusedLastFrame;
	
	private static EventSystem _eventSystem;
	
	public static bool IsAnyElementFocusedOrHovered => IsAnyElementFocused || IsAnyElementHovered;

	/// <summary>
	/// Cached per frame: the first read in a frame runs the EventSystem raycast checks and later
	/// reads in the same frame return the stored result.
	/// </summary>
	public static bool IsAnyElementHovered
	{
		get
		{
			if (Time.frameCount != IsAnyElementHoveredFrame)
			{
				IsAnyElementHoveredFrame    = Time.frameCount;
				IsAnyElementHoveredCached = CalcuateIsAnyElementHovered();
			}
			return IsAnyElementHoveredCached;
		}
	}
	/// <summary>
	/// Changes the pivot and shifts localPosition by the pivot change times the rect size, so the
	/// rectangle keeps its place in the parent when unscaled and unrotated. Example: size 100x50,
	/// pivot (0.5,0.5) to (0,0) gives deltaPivot (0.5,0.5) and subtracts (50,25) from
	/// localPosition. A null transform is ignored.
	/// </summary>
	public static void SetPivot(this RectTransform rt, Vector2 pivot)
	{
		if (rt == null)
			return;

		Vector2 size           = rt.rect.size;
		Vector2 deltaPivot     = rt.pivot - pivot;
		Vector3 deltaPosition  = new Vector3(deltaPivot.x * size.x, deltaPivot.y * size.y);
		rt.pivot    =  pivot;
		rt.localPosition         -= deltaPosition;
	}
	
	public static bool CalcuateIsAnyElementHovered()
	{
		return IsPointerOverGameObjectStandalone() || IsPointerOverGameObjectMobile();
	}
		
	/// <summary>
	/// Covers mouse input through the pointer with the default id.
	/// </summary>
	private static bool IsPointerOverGameObjectStandalone()
	{
		return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
	}
		
	private static bool IsPointerOverGameObjectMobile()
	{
		// Checks only the first three touches; further fingers are not tested.
		return EventSystem.current != null && (IsTouchOverGameObject(0) || IsTouchOverGameObject(1) || IsTouchOverGameObject(2));
	}

	private static bool IsTouchOverGameObject(int indx)
	{
		// touchCount is checked first because Input.GetTouch throws for an index past the current
		// touch count.
		if (Input.touchCount > indx && EventSystem.current != null)
			return EventSystem.current.IsPointerOverGameObject(Input.GetTouch(indx).fingerId);
		return false;
	}

	/// <summary>
	/// Example: start 0, end 10, value 0.5 gives 10 * 0.125 = 1.25, slow at the start.
	/// </summary>
	public static float easeInCubic(float start, float end, float value)
	{
		end -= start;
		return end * value * value * value + start;
	}

	public static float easeOutCubic(float start, float end, float value)
	{
		// Shifts value into [-1, 0] so the cube rises quickly and flattens near 1. Example: start
		// 0, end 10, value 0.5 gives value -0.5 and 10 * (-0.125 + 1) = 8.75.
		value--;
		end -= start;
		return end * (value * value * value + 1) + start;
	}

	public static float easeInOutCubic(float start, float end, float value)
	{
		// Maps value from [0, 1] to [0, 2]; the first half eases in and the second half eases out.
		// Example: start 0, end 10, value 0.25 gives value 0.5 and 5 * 0.125 = 0.625.
		value /= .5f;
		end -= start;
		if (value < 1)
			return end / 2 * value * value * value + start;
		value -= 2;
		return end / 2 * (value * value * value + 2) + start;
	}

	public static float easeInOutCubic01(float x)
	{
		// Same curve on [0, 1] with fixed ends. Example: 0.25 gives 4 * 0.015625 = 0.0625, and
		// 0.75 gives x = -0.25, 4 * -0.015625 + 1 = 0.9375.
		if (x < 0.5)
			return 4 * x * x * x;

		x--;
		return 4 * x * x * x + 1;
	}

	// @static method @param input range[0, 1]
	public static float easeInOutCubicInverse01_integral(float x)
	{
		// inside method Integral(easeInOutCubic01(x))[x = 0, x = input]
		if (x <= 0.5f)
			return x - x * x * x * x;

		// inside method Integral(easeInOutCubic01(x))[x = 0.5f, x = input] where easeInOutCubic01(x) was transformed to range [0.5, 1]
		x--;
		// In each branch the derivative equals 1 minus easeInOutCubic01(x): 1 - 4x^3 below the
		// midpoint and -4(x-1)^3 above it. Both branches give 0.4375 at x = 0.5, and the value
		// reaches 0.5 at x = 1.
		return -x * x * x * x + 0.5f;
	}
	
	public static void SetLeft(this RectTransform rt, float left) => rt.offsetMin = rt.offsetMin.SetX(left);
	/// <summary>
	/// offsetMax holds the negated inset from the upper-right anchor, so right and top are negated
	/// to become positive insets.
	/// </summary>
	public static void SetRight(this RectTransform rt, float right) => rt.offsetMax = rt.offsetMax.SetX(-right);
	public static void SetTop(this RectTransform rt, float top) => rt.offsetMax = rt.offsetMax.SetY(-top);
	public static void SetBottom(this RectTransform rt, float bottom) => rt.offsetMin = rt.offsetMin.SetY(bottom);
	
	/// <summary>
	/// Divides the world position by UnityHelpersShared.ui3Scale and adds the rect's x and y, which
	/// are the offset from the pivot to the lower-left corner, so the result is anchored at that
	/// corner.
	/// </summary>
	public static Rect ExtractWorldRect(this RectTransform rt)
	{
		var rect       = rt.rect;
		var scale      = UnityHelpersShared.ui3Scale;
		var shiftPivot = new Vector2(rect.x, rect.y);
		return new Rect((Vector2)rt.position / scale + shiftPivot, rect.size);
	}
	/// <summary>
	/// Maps two opposite corners local to world, then to screen through
	/// UnityHelpersShared.UICamera, then through AdoptScreenToUI. If a conversion flips an axis,
	/// the raw rect has a negative width or height, and normalize fixes that.
	/// </summary>
	public static Rect ToUiRect(this RectTransform transform, bool normalize = true)
	{
		var src = transform.rect;
		Vector3 p0, p1;
		p0 = new Vector3(src.x, src.y, 0);
		p1 = new Vector3(src.xMax, src.yMax, 0);
		p0 = transform.localToWorldMatrix.MultiplyPoint(p0);
		p1 = transform.localToWorldMatrix.MultiplyPoint(p1);
		p0 = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, p0);
		p1 = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, p1);
		p0 = UnityHelpersShared.AdoptScreenToUI(p0);
		p1 = UnityHelpersShared.AdoptScreenToUI(p1);
		var res = new Rect(p0, p1 - p0);
		if (!normalize)
			return res;
		return res.Normalize();
	}
	/// <summary>
	/// Works by ref, so it rewrites the caller's rect in place as well as returning it. Min and max
	/// are captured first because setting xMin changes xMax through the width.
	/// </summary>
	public static Rect Normalize(this ref Rect rect)
	{
		var minX = rect.xMin;
		var maxX = rect.xMax;
		var minY = rect.yMin;
		var maxY = rect.yMax;
		rect.xMin = Mathf.Min(minX, maxX);
		rect.xMax = Mathf.Max(minX, maxX);
		rect.yMin = Mathf.Min(minY, maxY);
		rect.yMax = Mathf.Max(minY, maxY);
		return rect;
	}

	/// <summary>
	/// Frame in which the two-frame input-field samples were last advanced.
	/// </summary>
	private static int checkedFrameId = -1;
	public static bool IsSomeInputFieldFocusedLastTwoFrames
	{
		get
		{
			// On the first read of a frame, the previous sample becomes the returned value and a
			// fresh sample is stored. The result is the focus state from the last frame this was
			// read, not the current one, and it stays frozen while nobody reads it.
			if (checkedFrameId != Time.frameCount)
			{
				_isSomeInputFieldFocusedLastTwoFrames = _isSomeInputFieldFocusedLastFrame;
				_isSomeInputFieldFocusedLastFrame    = IsSomeInputFieldFocused;
				checkedFrameId                       = Time.frameCount;
			}

			return _isSomeInputFieldFocusedLastTwoFrames;
		}
	}
	
	public static bool IsSomeInputFieldFocused => EventSystem.current != null && EventSystem.current.IsInputFieldFocused;
	
	/// <summary>
	/// Takes 0xRRGGBB and returns an opaque color. Example: 0x336699 gives r 51/255 = 0.2, g
	/// 102/255 = 0.4, b 153/255 = 0.6.
	/// </summary>
	public static Color HexToRGB(int hex)
	{
		Color res;
		res.r = ((hex & 0xff0000) >> 16) / 255f;
		res.g = ((hex & 0x00ff00) >> 8) / 255f;
		res.b = ((hex & 0x0000ff)) / 255f;
		res.a = 1;
		return res;
	}
	/// <summary>
	/// Passive means not interactable, so true disables the button.
	/// </summary>
	public static void SetPassive(this UnityEngine.UI.Button btn, bool value)
	{
		btn.interactable = !value;
	}
	public static Bounds GetRelaviteBounds(RectTransform root, Transform obj)
	{
		Bounds objectBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(root, obj);
		// CalculateRelativeRectTransformBounds measures from root's pivot. Adding pivot times size
		// moves the origin to root's lower-left corner; a 200x100 root with pivot (0.5,0.5) shifts
		// the center by (100,50).
		objectBounds.center += new Vector3(root.pivot.x*root.rect.size.x, root.pivot.y * root.rect.size.y, 0);
		return objectBounds;
	}
	/// <summary>
	///     Calculates the difference in size, along the y-axis, between the ScrollRect's content and itself.
	/// </summary>
	/// <param name="scrollrect">The ScrollRect to be queried.</param>
	/// <returns>The distance in pixels or points between the size of the <see cref="ScrollRect.content" /> and the <see cref="ScrollRect" />.</returns>
	public static float HeightDifference(this ScrollRect scrollrect)
	{
		// Clamped to 0, so content shorter than the ScrollRect gives no scroll range instead of a
		// negative one.
		return Mathf.Max(scrollrect.content.rect.height - ((RectTransform)scrollrect.transform).rect.height, 0);
	}

	public static float HeightDifference(this ScrollRect scrollrect, RectTransform viewport)
	{
		return Mathf.Max(scrollrect.content.rect.height - viewport.rect.height, 0);
	}

	/// <summary>
	///     Calculates the distance from the top of the ScrollRect's content and
	///     the ScrollRect.
	/// </summary>
	/// <param name="scrollrect">The ScrollRect to be queried.</param>
	/// <returns>The distance in pixels or points between the top of the <see cref="ScrollRect.content" /> and the <see cref="ScrollRect" />.</returns>
	public static float TopOffset(this ScrollRect scrollrect)
	{
		// verticalNormalizedPosition is 1 at the top. Example: content 1000 and view 400 give a
		// difference of 600; position 0.25 gives a top offset of 450 and a bottom offset of 150.
		return scrollrect.HeightDifference() * (1 - scrollrect.verticalNormalizedPosition);
	}
	public static float TopOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform)
	{
		return scrollrect.HeightDifference(scrollrectTransform) * (1 - scrollrect.verticalNormalizedPosition);
	}

	/// <summary>
	///     Calculates the distance from the bottom of the ScrollRect's content and
	///     the ScrollRect.
	/// </summary>
	/// <param name="scrollrect">The ScrollRect to be queried.</param>
	/// <returns>The distance in pixels or points between the bottom of the <see cref="ScrollRect.content" /> and the <see cref="ScrollRect" />.</returns>
	public static float BottomOffset(this ScrollRect scrollrect)
	{
		return scrollrect.HeightDifference() * scrollrect.verticalNormalizedPosition;
	}
	public static float BottomOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform)
	{
		return scrollrect.HeightDifference(scrollrectTransform) * scrollrect.verticalNormalizedPosition;
	}
	/// <summary>
	///     Sets the distance from the bottom of the ScrollRect's content and
	///     the ScrollRect.
	/// </summary>
	/// <param name="scrollrect">The ScrollRect to be manipulated.</param>
	/// <param name="bottomOffset">The distance in pixels or points to be set.</param>
	/// <seealso cref="BottomOffset(ScrollRect)">Documentation for <see cref="BottomOffset" />.</seealso>
	public static void SetBottomOffset(this ScrollRect scrollrect, float bottomOffset)
	{
		SetBottomOffset(scrollrect, (RectTransform)scrollrect.transform, bottomOffset);
	}

	public static void SetBottomOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform, float bottomOffset)
	{
		float heightDifference = scrollrect.HeightDifference(scrollrectTransform);
		// Avoids dividing by a zero scroll range; with nothing to scroll the position is pinned to
		// the bottom.
		if (Mathf.Approximately(heightDifference, 0f))
			scrollrect.verticalNormalizedPosition = 0;
		else
			scrollrect.verticalNormalizedPosition = Mathf.Clamp01(bottomOffset / heightDifference);
	}

	/// <summary>
	///     Sets the distance from the top of the ScrollRect's content and
	///     the ScrollRect.
	/// </summary>
	/// <param name="scrollrect">The ScrollRect to be manipulated.</param>
	/// <param name="topOffset">The distance in pixels or points to be set.</param>
	/// <seealso cref="TopOffset(ScrollRect)">Documentation for <see cref="TopOffset" />.</seealso>
	public static void SetTopOffset(this ScrollRect scrollrect, float topOffset)
	{
		SetTopOffset(scrollrect, (RectTransform)scrollrect.transform, topOffset);
	}

	public static void SetTopOffset(this ScrollRect scrollrect, RectTransform viewport, float topOffset)
	{
		float heightDifference = scrollrect.HeightDifference(viewport);
		// Inverse of TopOffset: with a difference of 600, a top offset of 150 gives 1 - 0.25 =
		// 0.75, clamped to [0, 1].
		if (Mathf.Approximately(heightDifference, 0f))
			scrollrect.verticalNormalizedPosition = 0;
		else
			scrollrect.verticalNormalizedPosition = Mathf.Clamp01(1 - (topOffset / heightDifference));
	}

	/// <summary>
	/// Same as SetAreaHeight, without the warnings and without returning the rebuilt flag.
	/// </summary>
	public static void SetAreaHeightNoRebuild(float areaHeight, ScrollRect scrollView, RectTransform content, RectTransform scrollViewTransform)
	{
		SetAreaHeight(areaHeight, scrollView, content, scrollViewTransform, showWarnings: false);
	}

	/// <summary>
	/// Sets the content height and resets the content to y = 0 when it no longer fits the view.
	/// Returns true if the height changed while scrolled to the bottom, or if either reset actually
	/// moved the content.
	/// </summary>
	public static bool SetAreaHeight(float areaHeight, ScrollRect scrollView, RectTransform content, RectTransform scrollViewTransform, bool showWarnings = true)
	{
		bool hasRebuilt = false;
		if (content.sizeDelta.y != areaHeight)
			if (scrollView.verticalNormalizedPosition == 0)
				hasRebuilt = true;

		content.sizeDelta = new Vector2(content.sizeDelta.x, areaHeight);

		// When the view is taller than the area there is nothing to scroll, so any leftover scroll
		// offset is removed.
		if (scrollViewTransform.rect.height > areaHeight)
		{
			var left = content.anchoredPosition;
			content.anchoredPosition = new Vector2(left.x, 0);
			
			if (left != content.anchoredPosition)
			{
				if (showWarnings && !VRManagerShared.Active)
					Debug.LogWarning("new rebuild by size at " + scrollViewTransform.FullName(), scrollViewTransform.gameObject);
				hasRebuilt = true;
			}
		}

		// Top edge of the area measured down from the content anchor. Example: anchored y -600
		// gives areaTopY 600, past a 400-high viewport, so this counts as overflow down. Overflow
		// up means the bottom edge, areaTopY + areaHeight, is at or above 0.
		float areaTopY = -content.anchoredPosition.y;
		bool isOverflowDown = areaTopY > scrollView.viewport.rect.height;
		bool isOverflowUp = areaTopY + areaHeight <= 0; 
		if (isOverflowDown || isOverflowUp)
		{
			var left = content.anchoredPosition;
			content.anchoredPosition = new Vector2(left.x, 0);
			
			if (left != content.anchoredPosition)
			{
				if (showWarnings && !VRManagerShared.Active)
					Debug.LogWarning($"new rebuild by pos down:{isOverflowDown} up:{isOverflowUp} at {scrollViewTransform.FullName()}", scrollViewTransform.gameObject);
				hasRebuilt = true;
			}
		}

		return hasRebuilt;
	}
	
	/// <summary>
	/// Applies the range that the out overload computes, setting each chosen element to the same
	/// state.
	/// </summary>
	public static void ShiftToggle<T>(List<T> elements, T lastClickedElement, T toElem)  where T : class, ITogglable, IFilterable
	{
		ShiftToggle(elements, lastClickedElement, toElem, out var elementsToToggle, out var stateToToggle);
		elementsToToggle.ForEach(p => p.Toggle(stateToToggle));
	}

	/// <summary>
	/// Shift-click range logic. The range runs from lastClickedElement, or the first element when
	/// none was clicked, to toElem. Clicking the anchor again flips only that element. Elements
	/// that are filtered out are skipped. If every visible element in the range has the anchor's
	/// state, they all flip; otherwise they all take the anchor's state. Example: anchor on and
	/// range [on, off, on] sets all on, while [on, on] sets both off. Empty lists or elements not
	/// found give an empty result.
	/// </summary>
	public static void ShiftToggle<T>(IReadOnlyList<T> elements, T lastClickedElement, T toElem, out List<T> elementsToToggle, out bool stateToToggle) where T : class, IHasToggleState, IFilterable
	{
		elementsToToggle = new List<T>();
		stateToToggle = false;

		if (elements.Count == 0)
			return;
		
		var fromElem = lastClickedElement ?? elements[0];
		if (fromElem == null || toElem == null)
			return;

		stateToToggle = fromElem.IsToggled;

		if (fromElem == toElem)
		{
			elementsToToggle.Add(fromElem);
			stateToToggle = !fromElem.IsToggled;
			return;
		}

		int from        = elements.IndexOf(fromElem);
		int to          = elements.IndexOf(toElem);
		if (from < 0 || to < 0)
			return;

		int start = Mathf.Min(from, to);
		int end   = Mathf.Max(from, to);

		bool isCommonState = true;
		for (int i = start; i <= end; i++)
		{
			var elem = elements[i];
			if (!elem.isFiltered)
			{
				if (elem.IsToggled != stateToToggle)
				{
					isCommonState = false;
					break;
				}
			}
		}

		if (isCommonState)
		{
			stateToToggle = !stateToToggle;
		}
		
		for (int i = start; i <= end; i++)
		{
			var elem = elements[i];
			if (!elem.isFiltered)
			{
				elementsToToggle.Add(elem);
			}
		}
	}

	// m_TextComponent - standart Text component
	public static int GetCharacterIndexFromPosition(Text m_TextComponent, Vector2 screenPos)
	{
		UnityHelpersShared.ScreenPointToLocalPointInRectangle(m_TextComponent.rectTransform, screenPos, out Vector2 localPoint);

		TextGenerator generator = m_TextComponent.cachedTextGenerator;

		if (generator.lineCount == 0)
			return 0;

		int line = GetUnclampedCharacterLineFromPosition(m_TextComponent, localPoint, generator);

		if (line < 0)
			return 0;
		if (line >= generator.lineCount)
			return generator.characterCountVisible;

		int startCharIdx = generator.lines[line].startCharIdx;
		int endCharIdx   = GetLineEndPosition(generator, line);

		for (int i = startCharIdx; i < endCharIdx; i++)
		{
			if (i >= generator.characterCountVisible)
				break;

			UICharInfo uiChar = generator.characters[i];

			// Skips characters with zero or huge widths so they cannot win the midpoint test.
			if (Mathf.Abs(uiChar.charWidth) > 10000)
				continue;
			if (uiChar.charWidth == 0f)
				continue;

			Vector2 charPos = uiChar.cursorPos / m_TextComponent.pixelsPerUnit;
			float   distToCharStart  = localPoint.x - charPos.x;
			float   distToCharEnd    = charPos.x + (uiChar.charWidth / m_TextComponent.pixelsPerUnit) - localPoint.x;
			// True when the point lies left of the character's midpoint. Example: cursor x 20 and
			// width 10 with the point at 24 gives 4 < 6, so the index is returned; at 26 it gives
			// 6 > 4, so the loop moves on.
			if (distToCharStart < distToCharEnd)
			{
				return i;
			}
		}

		return endCharIdx;
	}
	
	/// <summary>
	/// The end of a line is the first index of the next line, or the visible character count on the
	/// last line.
	/// </summary>
	private static int GetLineEndPosition(TextGenerator gen, int line)
	{
		line = Mathf.Max(line, 0);
		if (line + 1 < gen.lines.Count)
		{
			return gen.lines[line + 1].startCharIdx;
		}
		return gen.characterCountVisible;
	}

	private static int GetUnclampedCharacterLineFromPosition(Text m_TextComponent, Vector2 pos, TextGenerator generator)
	{
		// transform y to local scale
		float height = m_TextComponent.rectTransform.rect.yMax;

		if (pos.y > height)
			return -1;

		for (int i = 0; i < generator.lineCount; i++)
		{
			float lineHeight = generator.lines[i].height / m_TextComponent.pixelsPerUnit;

			if (pos.y <= height && pos.y > height - lineHeight)
			{
				return i;
			}

			height -= lineHeight;
		}

		return generator.lineCount;
	}

	/// <summary>
	/// Measures at the DPI scale from RetinaSupport, then divides back and rounds up, so the result
	/// is in UI units and never smaller than the text needs.
	/// </summary>
	public static float GetPreferredHeight(this Text label, in Vector2 extents, string text = null)
	{
		if (text == null)
			text = label.text;

		var height = label.cachedTextGenerator;
		var settings = label.GetGenerationSettings(extents);
		settings.scaleFactor = RetinaSupport.uiDPIScale;
		return Mathf.Ceil(height.GetPreferredHeight(text , settings) / RetinaSupport.uiDPIScale);
	}
	
	public static float GetPreferredWidth(Text label, in Vector2 extents, string text = null)
	{
		if (text == null)
			text = label.text;

		var width = label.cachedTextGenerator;
		var settings = label.GetGenerationSettings(extents);
		settings.scaleFactor = RetinaSupport.uiDPIScale;
		return Mathf.Ceil(width.GetPreferredWidth(text, settings) / RetinaSupport.uiDPIScale);
	}

	public static float CalculateLineHeight(Text text)
	{
		// A single character in a 100-wide box lays out as one line, so its preferred height is
		// one line height.
		return GetPreferredHeight(text, Vector2.right * 100f, "A"); // arbitrary 100 width, any char is fine
	}
	
	public static bool IsAnyElementFocused =>
		EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null;
	
	
	/// <summary>
	/// Returned as IDisposable so callers can hold it in a using block.
	/// </summary>
	public static IDisposable RequestInputBlocker()
	{
		return new InputBlocker();
	}

	/// <summary>
	/// Does nothing while VR is active. The EventSystem is stored on first use because a disabled
	/// EventSystem no longer reports itself as EventSystem.current, so re-enabling it needs the
	/// stored reference.
	/// </summary>
	public static void DisableUi5InputImpl(bool isInputBlocked)
	{
		if (VRManagerShared.Active)
			return;

		if (_eventSystem == null)
		{
			_eventSystem = EventSystem.current;
		}
		
		_eventSystem.enabled = !isInputBlocked;
	}
	
	public static List<int> CheckNewAndDeleted<T, G>(List<T> existingItems, List<G> updateItems, Func<T, G, bool> isEqual, Action<T, G, int> updateFoundItem = null) where T : class, IExist
	{
		var existingItemsAdapter = new ElementsHolderList<T>(existingItems);
		var updateItemsAdapter = new ElementsHolderList<G>(updateItems);

		return CheckNewAndDeleted(existingItemsAdapter, updateItemsAdapter, isEqual, updateFoundItem);
	}

	public static List<int> CheckNewAndDeleted<T, G>(List<T> existingItems, IElementsHolder<G> updateItems, Func<T, G, bool> isEqual, Action<T, G, int> updateFoundItem = null) where T : class, IExist
	{
		var existingItemsAdapter = new ElementsHolderList<T>(existingItems);

		return CheckNewAndDeleted(existingItemsAdapter, updateItems, isEqual, updateFoundItem);
	}

	/// <summary>
	/// Checks which elements were added and which were deleted
	/// </summary>
	/// <param name="existingItems">Items, that currently exist</param>
	/// <param name="updateItems">New items</param>
	/// <param name="isEqual">Function, which checks if new item is equal to exist item</param>
	/// <param name="updateFoundItem">Optional parameter for custom behaviour, when we found the same item, as before</param>
	/// <typeparam name="T">Type of existing item</typeparam>
	/// <typeparam name="G">Type of new item</typeparam>
	/// <returns>Returns the list of added elements indexes</returns>
	public static List<int> CheckNewAndDeleted<T, G>(IElementsHolder<T> existingItems, IElementsHolder<G> updateItems,
	                                                 Func<T, G, bool> isEqual, Action<T, G, int> updateFoundItem = null) where T : class, IExist
	{
		// Clears every existing item's flag, then each update item claims the first unclaimed
		// existing item that isEqual accepts. Each existing item matches at most once, so two
		// equal updates need two existing items. Example: existing [A, B] and updates [B, C]
		// returns [1] and leaves A with isExist false, which marks it as deleted. updateFoundItem
		// receives the update index.
		var               addedIndexes = new List<int>();
		int               itemsCount   = existingItems.Count;
		int               updateCount  = updateItems.Count;
		for (int i = 0; i < itemsCount; i++)
			existingItems.Get(i).isExist = false;

		for (int i = 0; i < updateCount; i++)
		{
			var updateItem = updateItems.Get(i);
			T   elem       = null;
			for (int j = 0; j < itemsCount; j++)
			{
				var t = existingItems.Get(j);
				if (!t.isExist && isEqual.Invoke(t, updateItem))
				{
					elem = t;
					break;
				}
			}

			if (elem != null)
			{
				elem.isExist = true;
				updateFoundItem?.Invoke(elem, updateItem, i);
			}
			else
				addedIndexes.Add(i);
		}

		return addedIndexes;
	}
	
	/// <summary>
	/// Variant that returns the unmatched update items themselves and also passes the update index
	/// to isEqual; existing items left with isExist false are the deleted ones.
	/// </summary>
	public static List<G> CheckNewAndDeleted2<T, G>(List<T> items, List<G> updateItems, Func<T, G, int, bool> isEqual) where T : IExist
	{
		var result = new List<G>();
		items.ForEach(t => { t.isExist = false; });
		for (int i = 0; i < updateItems.Count; i++)
		{
			var updateItem = updateItems[i];
			var elem       = items.Find(t => !t.isExist && isEqual.Invoke(t, updateItem, i));
			if (elem != null)
				elem.isExist = true;
			else
				result.Add(updateItem);
		}

		return result;
	}

	#region Passive links
	/// <summary>
	/// Returns null rather than an empty list when the input is empty or has no links. Links are
	/// collected in pass order: quoted file links, then bare file links, then web links, not sorted
	/// by position. The end index is exclusive, that is index plus length.
	/// </summary>
	public static IList<Link> GetHyperlinks(string input)
	{
		if (string.IsNullOrEmpty(input)) return null;

		var links = new List<Link>();

		// double quates file links have higher priority
		// "file://C:/surround characters should/be escaped.txt"
		// Unity TMP UI deletes backslashes \ :D

		foreach (Match match in fileInDoubleQuatesRegex.Matches(input))
		{
			if (match.Success)
			{
				var link = new Link(LinkTypeEnum.File, match.Index, match.Index + match.Length, match.Value);

				links.Add(link);
			}
		}

		foreach (Match match in fileRegex.Matches(input))
		{
			if (match.Success)
			{
				var link = new Link(LinkTypeEnum.File, match.Index, match.Index + match.Length, match.Value);

				links.Add(link);
			}
		}

		foreach (Match match in urlRegex.Matches(input))
		{
			if (match.Success)
			{
				string value = AddHttpToHyperlinks(match.Value);
				var link = new Link(LinkTypeEnum.Web, match.Index, match.Index + match.Length, value);
				links.Add(link);
			}
		}

		return links.Count > 0 ? links : null;
	}
	
	public enum LinkTypeEnum
	{
		/// <summary>
		/// None is -1 so that Web is 0 and File is 1.
		/// </summary>
		None = -1,
		Web,
		File
	}

	/// <summary>
	/// Wraps a list by reference without copying it, so later changes to the list show through Get
	/// and Count.
	/// </summary>
	public class ElementsHolderList<T> : IElementsHolder<T>
	{
		public List<T> items;

		public ElementsHolderList(List<T> items)
		{
			this.items = items;
		}
		
		public T Get(int i) => items[i];
		public int Count => items.Count;
	}
	
	public interface IElementsHolder<T>
	{
		int Count { get; }
		T Get(int i);
	}

	/// <summary>
	/// Flag written by CheckNewAndDeleted: true after an item is matched, false for items that are
	/// no longer present.
	/// </summary>
	public interface IExist
	{
		bool isExist { get; set; }
	}

	public sealed class Link
	{
		public readonly LinkTypeEnum linkType;
		public readonly int                startIndex;
		public readonly int                endIndex;
		public readonly string             url;

		public override string ToString()
		{
			return $"Hyperlink - type: {this.linkType}, indexes: {this.startIndex} - {this.endIndex}, url: {this.url}";
		}

		public Link(LinkTypeEnum type, int startIndex, int endIndex, string url)
		{
			this.linkType   = type;
			this.startIndex = startIndex;
			this.endIndex   = endIndex;
			this.url        = url;
		}
	}

	public static string AddHttpToHyperlinks(string input)
	{
		if (string.IsNullOrEmpty(input))
			return input;
		return urlRegex.Replace(input, AddHttpMatchDelegate); 
	}

	private static string ConvertURLsToHyperlinks(string input)
	{
		if (string.IsNullOrEmpty(input))
			return input;

		// double quates file links have higher priority
		// "file://C:/surround characters should/be escaped.txt"
		// Unity TMP UI deletes backslashes \ :D
		if (fileInDoubleQuatesRegex.IsMatch(input))
		{
			input = fileInDoubleQuatesRegex.Replace(input, ConvertUrlsMatchDelegate);
		}

		return hyperLinkRegex.Replace(input, ConvertUrlsMatchDelegate);
	}

	private static string AddHttpMatchDelegate(Match m)
	{
		if (!m.Value.StartsWith("www."))
			return m.Value;
		return "https://"+m.Value;
	}

	private static string ConvertUrlsMatchDelegate(Match m)
	{
		return $"<color=blue>{m.Value}</color>";
	}

	#endregion

	/// <summary>
	/// Returns the component from the first valid result in list order that has one, or null when
	/// none do or the list is null or empty.
	/// </summary>
	public static T FindComponentInUIRaycastResults<T>(List<RaycastResult> results) where T : Component
	{
		T retVal = default;
		if (results != null && results.Count > 0)
			foreach (var result in results)
				if (result.isValid)
				{
					retVal = result.gameObject.GetComponent<T>();
					if (retVal != null)
						break;
				}

		return retVal;
	}
	
	public static string GetName(this LevelDef data)
	{
		if (data == null)
			return string.Empty;
		// The current-level id shows the localized current-level text instead of the stored name.
		if (data.id == LevelDef.CurrentLevelId)
			return UserText.CurrentLevel;
		return data.name;
	}

	/// <summary>
	/// The trigger runs the button's onClick handlers and is only available while the button is
	/// visible and interactable.
	/// </summary>
	public static TriggerData Generate(Button btn, params HotKeyConfig[] keyAndModifiersParams)
	{
		return new TriggerData(
			ProcessBtnName(btn.name),
			btn.onClick.Invoke,
			() => btn.IsVisible() && btn.IsInteractable(),
			keyAndModifiersParams);
	}
	
	/// <summary>
	/// Single key with no modifiers.
	/// </summary>
	public static TriggerData Generate(Button btn, KeyCode keyCode)
	{
		return Generate(btn, new HotKeyConfig(keyCode, Array.Empty<KeyCode>()));
	}

	// For callers that import this class statically and name the lookup without a receiver.
	public static string LocalizeString(string key) => key.LocalizeString();

	/// <summary>
	/// Returns the name unchanged; Generate routes button names through it.
	/// </summary>
	public static string ProcessBtnName(this string name)
	{
		return name;
	}

	/// <summary>
	/// Looks for the tooltip on the button's own GameObject; if there is none, GenerateWithTooltip
	/// logs an error but still returns the trigger.
	/// </summary>
	public static TriggerData TryGenerateWithTooltip(this Button btn, params HotKeyConfig[] keyAndModifiersParams)
	{
		return GenerateWithTooltip(btn, btn.GetComponent<StaticTooltip>(), keyAndModifiersParams);
	}
	
	public static TriggerData GenerateWithTooltip(Button btn, StaticTooltip tooltip, params HotKeyConfig[] keyAndModifiersParams)
	{
		var inputTrigger = Generate(btn, keyAndModifiersParams);
		if (tooltip == null)
			Debug.LogError("tooltip is null for " + btn.FullName());
		tooltip?.SetHotkeys(GetHotKeysTooltip(inputTrigger.hotkeys));
		return inputTrigger;
	}

	/// <summary>
	/// Writes one line per trigger as "hotkeys: name", indented by one tab level when logTabs is
	/// true.
	/// </summary>
	public static void Fill(this Input2Log log, IEnumerable<TriggerData> triggers, bool logTabs = true)
	{
		if (triggers == null)
			return;
		if(logTabs)
			log.AddTab();
		foreach (var trigger in triggers)
		{
			log.Add(GetHotKeysTooltip(trigger.hotkeys) + ": " + trigger.name);
		}
		if(logTabs)
			log.RemoveTab();
	}

	/// <summary>
	/// Joins the configs with ", ", skipping those whose key is None. Example: Ctrl+Shift with
	/// Alpha1, then F5, gives "Ctrl+Shift+1, F5", with Ctrl localized. Only the left-hand modifier
	/// keys get short names.
	/// </summary>
	public static string GetHotKeysTooltip(List<HotKeyConfig> hotkeys)
	{
		var result = string.Empty;
		if (hotkeys == null)
			return result;
		foreach (var config in hotkeys)
		{
			if (config.downKey == KeyCode.None)
				continue;
			if (result != string.Empty)
				result += ", ";
			if (config.pressedModifiers != null)
			{
				foreach (var modifier in config.pressedModifiers)
				{
					result += LocalizeModifier(modifier) + "+";
				}
			}

			result += OverrideKeyName(config.downKey);
		}
		return result;
	}

	public static string GetHotKeyTooltip(HotKeyConfig config)
	{
		// Pooled builder released by using. When the key is None the result is an empty string,
		// even if modifiers are set.
		using var i = new SharedStringBuilder(out var sb);
		if (config.downKey != KeyCode.None)
		{
			if (config.pressedModifiers != null)
			{
				foreach (var modifier in config.pressedModifiers)
				{
					sb.Append(LocalizeModifier(modifier));
					sb.Append("+");
				}
			}
			sb.Append(OverrideKeyName(config.downKey));
		}

		return sb.ToString();
	}

	private static string OverrideKeyName(KeyCode downKey)
	{
		// Digit-row keys lose their prefix, so Alpha3 prints as "3"; other keys keep their enum
		// name.
		if (downKey >= KeyCode.Alpha0 && downKey <= KeyCode.Alpha9)
			return downKey.ToString().Replace("Alpha", "");
		return downKey.ToString();
	}

	public static string LocalizeModifier(this KeyCode modifier)
	{
		if (modifier == KeyCode.LeftControl) return "UserInput.Keyboard.Ctrl".LocalizeString();
		if (modifier == KeyCode.LeftShift) return "Shift";
		if (modifier == KeyCode.LeftAlt) return "Alt";
		return modifier.ToString();
	}

	public static string GetDots() => GetDots(Time.fixedUnscaledTimeAsDouble);

	/// <summary>
	/// Three dot phases, each lasting half a second.
	/// </summary>
	private const int dotsTotal = 3;
	private const double animationInterval = 0.5;

	public static string GetDots(double elapsedTime)
	{
		int count = EstimateNumberOfDots(elapsedTime);
		// Always at least one dot. Example: t = 1.2 gives floor(2.4) = 2, 2 % 3 = 2 and "..."; t =
		// 1.6 gives 3 % 3 = 0 and ".".
		return string.Empty.PadLeft(count + 1, '.');
	}

	private static int EstimateNumberOfDots(double elapsedTime)
	{
		// Negative time counts as phase 0.
		return (elapsedTime >= 0 ? Mathd.FloorToInt(elapsedTime / animationInterval) : 0) % dotsTotal;
	}
}
