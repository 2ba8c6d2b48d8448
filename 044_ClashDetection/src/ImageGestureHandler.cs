/*
 * Pans and zooms an iGUI image in response to mouse, wheel, touch and zoom-button gestures, and
 * fits it into a holder or onto a UV sub-rectangle of its texture. Every method works on the same
 * image's uniform scale and position, and most then call refreshRect on its container so the
 * change takes effect. The stored position belongs to the unscaled rect, and scaling happens about
 * its centre, so GetImgPosition and GetImgSize derive the visible rect from both. GetProps and
 * ApplyPosition save and restore that state.
 */
using System;
using aux;
using iGUI;
using UnityEngine;
using markup.create;

public class ImageGestureHandler : MonoBehaviour, IGestureHandler2, IGestureHandlerBase, IZoomButtonsHandler, IHaveInertia
{
	/// <summary>
	/// Factor applied per wheel step or zoom-button press; its inverse zooms out.
	/// </summary>
	private float zoomKf = 1.2f;

	/// <summary>
	/// Only Zoom clamps the scale to minZoom..maxZoom; the fit methods set the scale directly.
	/// </summary>
	private float maxZoom = 50f;

	private float minZoom = 0.2f;

	[SerializeField]
	private iGUIImage image;

	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public event Action OnDoubleClick;

	public void Reset(Vector2 size, float scale)
	{
		image.scale = new Vector2(scale, scale);
		image.setWidth(size.x);
		image.setHeight(size.y);
	}

	public void Fit()
	{
		FitTo(image.container.rect.size);
	}

	public void FitHandler(Rect rect)
	{
		FitTo(rect.size, rect.min);
	}

	public void ApplyPosition(ImgProps props)
	{
		// props.absoluteOffset is the container position at save time, so a moved container is
		// compensated: saved (100,50) and now (80,50) shift the image by (20,0).
		Vector2 vector = props.absoluteOffset - image.container.getAbsoluteRectNonScaled().position;
		image.setPosition(props.position + vector);
		image.scale = new Vector2(props.scale, props.scale);
		image.container.refreshRect();
	}

	/// <summary>
	/// Converts uvRect to texture pixels and, only if that rect exceeds the screen, scales down by
	/// the limiting axis; e.g. 2000x1000 on 1000x800 gives scale 0.5 and size 1000x500, which is
	/// returned DPI-scaled.
	/// </summary>
	public Vector2 FitToUVRect(Rect uvRect)
	{
		Vector2 vector = new Vector2(image.image.width, image.image.height);
		Rect rect = new Rect(uvRect.x * vector.x, uvRect.y * vector.y, uvRect.width * vector.x, uvRect.height * vector.y);
		Vector2 vector2 = new Vector2(UnityHelpersShared.ui3ScreenWidth, UnityHelpersShared.ui3ScreenHeight);
		Vector2 size = rect.size;
		Vector2 vector3 = rect.size;
		float num = 1f;
		if (size.x > vector2.x || size.y > vector2.y)
		{
			float num2 = size.x / size.y;
			if (vector2.x / vector2.y > num2)
			{
				num = vector2.y / size.y;
				vector3 = new Vector2(size.x * num, UnityHelpersShared.ui3ScreenHeight);
			}
			else
			{
				num = vector2.x / size.x;
				vector3 = new Vector2(UnityHelpersShared.ui3ScreenWidth, size.y * num);
			}
		}
		vector3 *= RetinaSupport.uiDPIScale;
		image.scale = new Vector2(num, num);
		// Because scaling is about the image centre, (1-num) times the rect's offset from that
		// centre corrects the position so the rect's corner lands at the origin.
		Vector2 vector4 = rect.position - vector * 0.5f;
		Vector2 vector5 = -new Vector2(rect.x, rect.y);
		vector5 += (1f - num) * vector4;
		// Position is floored one pixel lower and the returned size two pixels smaller, making
		// both whole numbers.
		vector5.x = Mathf.FloorToInt(vector5.x - 1f);
		vector5.y = Mathf.FloorToInt(vector5.y - 1f);
		vector3.x = Mathf.FloorToInt(vector3.x - 2f);
		vector3.y = Mathf.FloorToInt(vector3.y - 2f);
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector5, Vector2.zero);
		image.setPosition(vector5);
		image.container.refreshRect();
		return vector3;
	}

	/// <summary>
	/// Unlike FitToUVRect, works from the current scale: scales down if the rect exceeds the
	/// screen, scales up if it is smaller than the texture-or-screen limit, and multiplies the
	/// existing scale.
	/// </summary>
	public Vector2 FitToUVRect2(Rect uvRect)
	{
		Vector2 vector = new Vector2(image.image.width, image.image.height);
		Vector2 vector2 = new Vector2(UnityHelpersShared.ui3ScreenWidth, UnityHelpersShared.ui3ScreenHeight);
		// Upscale target: texture size capped by the screen on each axis.
		Vector2 vector3 = Vector2.Min(vector, vector2);
		Rect rect = new Rect(uvRect.x * vector.x, uvRect.y * vector.y, uvRect.width * vector.x, uvRect.height * vector.y);
		Vector2 vector4 = rect.size * image.scale.x;
		float num = 1f;
		if (vector4.x > vector2.x || vector4.y > vector2.y)
		{
			float num2 = vector4.x / vector4.y;
			if (vector2.x / vector2.y > num2)
			{
				num = vector2.y / vector4.y;
			}
			else
			{
				num = vector2.x / vector4.x;
			}
		}
		else if (vector4.x < vector3.x || vector4.y < vector3.y)
		{
			float num3 = vector4.x / vector4.y;
			if (vector3.x / vector3.y > num3)
			{
				num = vector3.y / vector4.y;
			}
			else
			{
				num = vector3.x / vector4.x;
			}
		}
		image.scale *= num;
		float num4 = image.scale.x;
		Vector2 vector5 = -rect.position * num4;
		// Same centre correction as in FitToUVRect, expanded as -rect.position*s +
		// 0.5*(s-1)*textureSize.
		Vector2 vector6 = 0.5f * (num4 - 1f) * vector;
		Vector2 vector7 = vector4 * num;
		vector7 *= RetinaSupport.uiDPIScale;
		Vector2 vector8 = vector5 + vector6;
		// At scale 1 values are rounded to the nearest pixel instead of getting the one and two
		// pixel inset.
		if (Mathf.Abs(num4 - 1f) < 0.001f)
		{
			vector8.x = Mathf.RoundToInt(vector8.x);
			vector8.y = Mathf.RoundToInt(vector8.y);
			vector7.x = Mathf.RoundToInt(vector7.x);
			vector7.y = Mathf.RoundToInt(vector7.y);
		}
		else
		{
			vector8.x = Mathf.FloorToInt(vector8.x - 1f);
			vector8.y = Mathf.FloorToInt(vector8.y - 1f);
			vector7.x = Mathf.FloorToInt(vector7.x - 2f);
			vector7.y = Mathf.FloorToInt(vector7.y - 2f);
		}
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector8, Vector2.zero);
		image.setPosition(vector8);
		image.container.refreshRect();
		return vector7;
	}

	public void FitTo(Vector2 holderSize)
	{
		FitTo(holderSize, Vector2.zero);
	}

	public void FitTo(Vector2 holderSize, Vector2 offset)
	{
		// Holders under one pixel on either axis are ignored rather than fitted.
		if (holderSize.x < 1f || holderSize.y < 1f)
		{
			return;
		}
		float num = 1f;
		Vector2 vector = new Vector2(image.image.width, image.image.height);
		Vector2 vector2 = Vector2.zero;
		// Only shrinks; an image smaller than the holder keeps scale 1.
		if (vector.x > holderSize.x || vector.y > holderSize.y)
		{
			float num2 = vector.x / vector.y;
			if (holderSize.x / holderSize.y > num2)
			{
				num = holderSize.y / vector.y;
			}
			else
			{
				num = holderSize.x / vector.x;
			}
		}
		image.scale = new Vector2(num, num);
		// Centres using unscaled size since scaling is about the centre; image 400x200 in 200x200
		// gives scale 0.5, position (-100,0), visible rect 200x100 at (0,50).
		vector2 = (holderSize - vector) * 0.5f;
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector2, Vector2.zero);
		image.setPosition(offset + vector2);
		image.container.refreshRect();
	}

	public void CheckForBetterHorisontalPosition(float xMin, float xMax)
	{
		Rect rect = GetRect();
		float num = CheckForBetterHorisontalPosition(xMin, xMax, rect.xMin, rect.xMax);
		if (num != 0f)
		{
			Vector2 vector = new Vector2(image.positionAndSize.x + num, image.positionAndSize.y);
			iGUIHelper.CheckDeltaPositionForSmallVaules(ref vector, Vector2.zero);
			image.setPosition(vector);
			image.container.refreshRect();
		}
	}

	/// <summary>
	/// Shifts the span toward the allowed range only when it overflows one side and has room on the
	/// other; range 0..100 with span 20..130 gives -20. Mathf.Sign(0) is 1, so a zero gap counts as
	/// positive.
	/// </summary>
	public static float CheckForBetterHorisontalPosition(float xMin, float xMax, float currentXMin, float currentXMax)
	{
		float num = xMax - currentXMax;
		float num2 = currentXMin - xMin;
		if (Mathf.Sign(num) == Mathf.Sign(num2))
		{
			return 0f;
		}
		return Mathf.Sign(num) * Mathf.Min(Mathf.Abs(num), Mathf.Abs(num2));
	}

	private Vector2 checkPositionForSmallVaules(Vector2 pos, Vector2 delta)
	{
		// A coordinate within [-2,2] snaps to +2 or -2 by the sign of delta on that axis, or to 0
		// when delta is zero.
		if (pos.x >= -2f && pos.x <= 2f)
		{
			if (delta.x > 0f)
			{
				pos.x = 2f;
			}
			else if (delta.x < 0f)
			{
				pos.x = -2f;
			}
			else
			{
				pos.x = 0f;
			}
		}
		if (pos.y >= -2f && pos.y <= 2f)
		{
			if (delta.y > 0f)
			{
				pos.y = 2f;
			}
			else if (delta.y < 0f)
			{
				pos.y = -2f;
			}
			else
			{
				pos.y = 0f;
			}
		}
		return pos;
	}

	public Rect GetRect()
	{
		return new Rect(GetImgPosition(), GetImgSize());
	}

	public ImgProps GetProps()
	{
		// Captures what ApplyPosition needs: unscaled position, scale, and container absolute
		// position.
		return new ImgProps(image.positionAndSize.position, image.scale.x, image.container.getAbsoluteRectNonScaled().position);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		// Flips y against the screen height so the centre matches the image's coordinate
		// direction.
		center.y = aux.UnityHelpersShared.ui3ScreenHeight - center.y;
		// Gesture value is a relative change, so 0 means no zoom; adding 1 turns it into a factor.
		Zoom(center, value + 1f);
		return true;
	}

	public bool Wheel(Vector2 center, float value)
	{
		center.y = aux.UnityHelpersShared.ui3ScreenHeight - center.y;
		// Only the sign of the wheel value matters.
		if (value > 0f)
		{
			Zoom(center, zoomKf);
		}
		else
		{
			Zoom(center, 1f / zoomKf);
		}
		return true;
	}

	public void ZoomIn()
	{
		// Zoom buttons anchor on the visible centre of the image.
		Vector2 imgPosition = GetImgPosition();
		imgPosition += GetImgSize() * 0.5f;
		Zoom(imgPosition, zoomKf);
	}

	public void ZoomOut()
	{
		Vector2 imgPosition = GetImgPosition();
		imgPosition += GetImgSize() * 0.5f;
		Zoom(imgPosition, 1f / zoomKf);
	}

	private Vector2 GetImgPosition()
	{
		Rect positionAndSize = image.positionAndSize;
		// Position 0,0, size 100x100, scale 2 gives visible corner (-50,-50).
		return positionAndSize.position + (1f - image.scale.x) * positionAndSize.size * 0.5f;
	}

	private Vector2 GetImgSize()
	{
		return image.positionAndSize.size * image.scale.x;
	}

	private void DeltaImgPosition(Vector2 delta)
	{
		Vector2 position = image.positionAndSize.position + delta;
		iGUIHelper.CheckDeltaPositionForSmallVaules(ref position, delta);
		image.setPosition(position);
	}

	private void Zoom(Vector2 mousePosInPicCoords, float value)
	{
		float num = image.scale.x * value;
		// The factor is rewritten so the scale lands exactly on the limit.
		if (num > maxZoom)
		{
			value = maxZoom / image.scale.x;
		}
		else if (num < minZoom)
		{
			value = minZoom / image.scale.x;
		}
		// Keeps the anchor fixed: anchoring at the visible corner with value 2 on a 100px image
		// gives delta 50, which the centre scaling cancels.
		Vector2 vector = mousePosInPicCoords - GetImgPosition();
		Vector2 vector2 = vector * value;
		Vector2 b = 0.5f * (1f - value) * GetImgSize();
		Vector2 delta = vector - vector2 - b;
		image.scale *= value;
		DeltaImgPosition(delta);
		image.container.refreshRect();
	}

	public bool Click(Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		this.OnDoubleClick?.Invoke();
		return true;
	}

	public bool Press(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.PRIMARY);
		return true;
	}

	public bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.GRAB);
		return true;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		Drag(mouseFrom, delta);
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		// Drag y is negated to match the flipped y used for zoom centres.
		delta.y = 0f - delta.y;
		DeltaImgPosition(delta);
	}

	public void FinishDrag(bool canceled)
	{
	}

	bool IGestureHandler2.RightClick(Vector2 mouse)
	{
		// Right clicks are not handled, so false lets them pass on.
		return false;
	}

	bool IGestureHandler2.PressPrimary(Vector2 mouse)
	{
		return Press(mouse);
	}

	void IGestureHandler2.PressUpPrimary()
	{
	}

	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return DragStart(mouseFrom, delta);
	}

	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
	{
		Drag(mouseFrom, delta);
	}

	void IGestureHandler2.FinishPan()
	{
		FinishDrag(canceled: false);
	}

	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		// Secondary-button drags and pans reuse the primary drag behaviour.
		return DragStart(mouseFrom, delta);
	}

	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		Drag(mouseFrom, delta);
	}

	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
		FinishDrag(canceled);
	}
}
