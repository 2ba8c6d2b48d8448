/*
 * Moves and scales a single RectTransform image in response to gestures. Zoom keeps the point
 * under the pointer fixed and clamps the scale between a screen-relative minimum and maxZoom.
 * Drags shift anchoredPosition by the delta. Fit, FitTo and the two FitToUVRect methods place the
 * image, or one sub-rectangle of it, on screen and set its scale, working in the same units as
 * anchoredPosition and UnityHelpersShared.ui3ScreenWidth/Height. The uniform scale is read from
 * localScale.x everywhere.
 */
using UnityEngine;
using System;
using aux;
using markup.create;
public class ImageGestureHandler5 : MonoBehaviour, IGestureHandler, IZoomButtonsHandler, IGestureHandler2, IHaveInertia
{
	[SerializeField]
	private RectTransform image;
	/// <summary>
	/// Upper bound on localScale.x, enforced only in Zoom. The fit methods set the scale directly
	/// and do not clamp it.
	/// </summary>
	private float maxZoom = 50;
	/// <summary>
	/// Factor for one wheel step or zoom button: 1.2 zooms in and 1/1.2 zooms out.
	/// </summary>
	private float zoomKf = 1.2f;
	/// <summary>
	/// Kept so that Fit can reuse the last margins. SetMargins stores an empty RectOffset in place
	/// of null, so Fit never reads null.
	/// </summary>
	private RectOffset lastMargins = new RectOffset();
	/// <summary>
	/// The smallest zoom is half of the scale at which the image just fits the screen; see
	/// CalculateMinZoom.
	/// </summary>
	private const float MinZoom_RelativeToScreen = 0.5f;

	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}
	public event Action OnDoubleClick;

	/// <summary>
	/// Reports localScale.x as the uniform scale. ApplyPosition restores position and scale from
	/// such props, with z scale fixed at 1.
	/// </summary>
	public ImgProps GetProps()
	{
		return new ImgProps(image.anchoredPosition, image.transform.localScale.x, Vector2.zero);
	}

	public void Fit()
	{
		var rect = UnityHelpersShared.GetScreenWithMarginsApplied5(lastMargins);
		FitTo(rect);
	}

	public void ApplyPosition(ImgProps props)
	{
		image.anchoredPosition = props.position;
		image.transform.localScale = new Vector3(props.scale, props.scale, 1);
	}

	public void SetMargins(RectOffset margins)
	{
		lastMargins = margins ?? new RectOffset();
	}

	/// <summary>
	/// The local named anchoredPosition holds the image rect size in unscaled pixels, and uvRect
	/// fractions are multiplied by it. The scale is set absolutely and only ever reduces: a part
	/// larger than the screen is fitted by its limiting side, otherwise the scale is 1. The
	/// returned size is multiplied by RetinaSupport.uiDPIScale.
	/// </summary>
	public Vector2 FitToUVRect(Rect uvRect)
	{
		// Needs initial fit to screen for this fit to work correctly.
		var anchoredPosition = new Vector2(image.rect.width, image.rect.height);
		var uvRectInRealCoords = new Rect(uvRect.x * anchoredPosition.x, uvRect.y * anchoredPosition.y, uvRect.width * anchoredPosition.x, uvRect.height * anchoredPosition.y);

		var screenCoords = new Vector2(UnityHelpersShared.ui3ScreenWidth, UnityHelpersShared.ui3ScreenHeight);
		var originalSizeOfPartPx = uvRectInRealCoords.size;
		var newSizeOfPartPx = uvRectInRealCoords.size;
		float newPartScale = 1;
		if(originalSizeOfPartPx.x > screenCoords.x || originalSizeOfPartPx.y > screenCoords.y)
		{
			var partRatio = originalSizeOfPartPx.x / originalSizeOfPartPx.y;
			// If the screen is wider than the part, height limits the fit. Example: a 3000x1000
			// part (ratio 3) on a 1600x900 screen (ratio 1.78) takes the width branch, giving a
			// scale of 1600/3000 ≈ 0.533 and a size of 1600x533.
			if(screenCoords.x / screenCoords.y > partRatio)
			{
				newPartScale = screenCoords.y / originalSizeOfPartPx.y;
				newSizeOfPartPx = new Vector2(originalSizeOfPartPx.x * newPartScale, UnityHelpersShared.ui3ScreenHeight);
			} else
			{
				newPartScale = screenCoords.x / originalSizeOfPartPx.x;
				newSizeOfPartPx = new Vector2(UnityHelpersShared.ui3ScreenWidth, originalSizeOfPartPx.y * newPartScale);
			}
		}
		
		// now size of part is ready, calculate and scale image to fit the size of part;
		newSizeOfPartPx *= RetinaSupport.uiDPIScale;

		image.transform.localScale = new Vector3(newPartScale, newPartScale, newPartScale);

		// Puts the part's corner at the screen origin: x shifts left by the scaled part x. y
		// starts at screen height minus the scaled image height, then adds the scaled part y.
		var newAnchoredPosition = new Vector2(-uvRectInRealCoords.x * newPartScale, screenCoords.y - anchoredPosition.y * newPartScale + uvRectInRealCoords.y * newPartScale );
		// For odd images this will add gap.
		newAnchoredPosition.x = Mathf.FloorToInt(newAnchoredPosition.x - 1.0f);
		newAnchoredPosition.y = Mathf.FloorToInt(newAnchoredPosition.y + 1.0f);
		newSizeOfPartPx.x = Mathf.FloorToInt(newSizeOfPartPx.x - 2.0f);
		newSizeOfPartPx.y = Mathf.FloorToInt(newSizeOfPartPx.y - 2.0f);
		
		image.anchoredPosition = newAnchoredPosition;
		
		return newSizeOfPartPx;
	}

	/// <summary>
	/// Unlike FitToUVRect, this multiplies the current scale and measures the part at that scale.
	/// It can also enlarge: a part that fits the screen but is smaller than min(image size, screen
	/// size) is scaled up toward that bound.
	/// </summary>
	public Vector2 FitToUVRect2(Rect uvRect)
	{
		var imgSize = new Vector2(image.rect.width, image.rect.height);
		var screensize = new Vector2(UnityHelpersShared.ui3ScreenWidth, UnityHelpersShared.ui3ScreenHeight);
		
		// will scale only to make smaller than screen, no need to make bigger 
		var scale = Vector2.Min(imgSize, screensize);
		var partPx = new Rect(uvRect.x * imgSize.x, uvRect.y * imgSize.y, uvRect.width * imgSize.x, uvRect.height * imgSize.y);
		var partSizePx = partPx.size * image.transform.localScale.x;
		
		float newPartScale = 1;
		if(partSizePx.x > screensize.x || partSizePx.y > screensize.y)
		{
			var partRatio = partSizePx.x / partSizePx.y;
			if(screensize.x / screensize.y > partRatio)
			{
				newPartScale =  screensize.y / partSizePx.y;
			} else
			{
				newPartScale =  screensize.x / partSizePx.x;
			}
		}
		else if(partSizePx.x < scale.x || partSizePx.y < scale.y)
		{
			var partRatio = partSizePx.x / partSizePx.y;
			if(scale.x / scale.y > partRatio)
			{
				newPartScale =  scale.y / partSizePx.y;
			} else
			{
				newPartScale =  scale.x / partSizePx.x;
			}
		}
		image.transform.localScale *= newPartScale;
		var uiScale = image.transform.localScale.x; 
		
		var imageOffsetFromPart = -partPx.position * uiScale;
		// Image position when its top edge sits at the screen top at the new scale. The part
		// offset is then applied, with y flipped.
		var defaultPosOnScreen = new Vector2( 0, screensize.y - imgSize.y * uiScale );
		
		var newSizeOfPartPx = partSizePx * newPartScale;
		newSizeOfPartPx *= RetinaSupport.uiDPIScale;
		
		var newAnchoredPosition = new Vector2( defaultPosOnScreen.x + imageOffsetFromPart.x, defaultPosOnScreen.y - imageOffsetFromPart.y);
		
		// For odd images this can add gap, make even sizes and coords.
		if(Mathf.Abs(uiScale - 1)<0.001f){
			newAnchoredPosition.x = Mathf.RoundToInt(newAnchoredPosition.x);
			newAnchoredPosition.y = Mathf.RoundToInt(newAnchoredPosition.y);
			newSizeOfPartPx.x = Mathf.RoundToInt(newSizeOfPartPx.x - 0);
			newSizeOfPartPx.y = Mathf.RoundToInt(newSizeOfPartPx.y - 0);
		}
		else{
			newAnchoredPosition.x = Mathf.FloorToInt(newAnchoredPosition.x - 1.0f);
			newAnchoredPosition.y = Mathf.FloorToInt(newAnchoredPosition.y + 1.0f);
			newSizeOfPartPx.x = Mathf.FloorToInt(newSizeOfPartPx.x - 2.0f);
			newSizeOfPartPx.y = Mathf.FloorToInt(newSizeOfPartPx.y - 2.0f);
		}
		
		image.anchoredPosition = newAnchoredPosition;
		return newSizeOfPartPx;
	}


	/// <summary>
	/// Shrinks the image only, never enlarging it, so that it fits inside rect, then centers it
	/// there. Example: a 2000x1000 image in a 1000x800 rect gives rect ratio 1.25, which is not
	/// above 2, so scale = 0.5, the on-screen size is 1000x500, and the image goes to rect.min +
	/// (0,150).
	/// </summary>
	public void FitTo(Rect rect)
	{
		var rectSize = rect.size;
		var rectPos = rect.min;
		
		if(rectSize.x < 1 || rectSize.y < 1){ // rect hasn't been initialized (there is assert in Layout engine).
			return;
		}
		
		var scale = 1f;
		var imgSize = image.rect.size;
		if (imgSize.x > rectSize.x || imgSize.y > rectSize.y)
		{
			var imageRatio = imgSize.x / imgSize.y;
			if (rectSize.x / rectSize.y > imageRatio)
			{
				scale = rectSize.y / imgSize.y;
			}
			else
			{
				scale = rectSize.x / imgSize.x;
			}
		}
		image.transform.localScale = new Vector3(scale, scale, scale);
		var sizeOnScreen = imgSize * scale;
		var center = (rectSize - sizeOnScreen) * 0.5f;
		image.anchoredPosition = rectPos + center;
	}
    
	public void CheckForBetterHorisontalPosition(float xMin, float xMax)
	{
		var currentRect = GetRect();
		var newDelta = CheckForBetterHorisontalPosition(xMin, xMax, currentRect.xMin, currentRect.xMax);
		if(newDelta != 0)
		{
			var newPos = new Vector2(image.anchoredPosition.x + newDelta, image.anchoredPosition.y);
			image.anchoredPosition = newPos;
		}
	}

	/// <summary>
	/// Returns the horizontal shift that brings the image closer to the [xMin, xMax] span, or 0
	/// when both edges are off on the same side. Mathf.Sign treats 0 as positive. Example: span
	/// 0..100 and image 20..110 give right = -10 and left = 20; the signs differ, so the result is
	/// -10 and the image moves to 10..100.
	/// </summary>
	public static float CheckForBetterHorisontalPosition(float xMin, float xMax, float currentXMin, float currentXMax)
	{
		var xDeltaRight = xMax - currentXMax;
		var xDeltaLeft = currentXMin - xMin;
		return  Mathf.Sign(xDeltaRight) == Mathf.Sign(xDeltaLeft) ? 0 : Mathf.Sign(xDeltaRight) * Mathf.Min(Mathf.Abs(xDeltaRight), Mathf.Abs(xDeltaLeft));
	}

	public Rect GetRect()
	{
		var pos = GetImgPosition();
		var size = GetImgSize();
		// Flips y from anchoredPosition space into a top-down rect. Example: screen height 900,
		// position y 100 and height 300 give a rect y of 500.
		pos.y = UnityHelpersShared.ui3ScreenHeight - pos.y - size.y;
		return new Rect(pos, size);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		// The gesture value is a relative change, so 0.1 becomes a factor of 1.1.
		Zoom(center, value + 1);
		return true;
	}

	public Vector2 GetImageSize()
	{
		return image.rect.size;
	}

	public bool Wheel(Vector2 center, float value)
	{
		// A value of 0 or below zooms out.
		if (value > 0 )
		{
			Zoom(center, zoomKf);
		}
		else
		{
			Zoom(center, 1 / zoomKf);
		}
		return true;
	}
	public void ZoomIn()
	{
		// The image center in anchoredPosition space, so the button zoom keeps the middle of the
		// image in place.
		var center = GetImgPosition() + GetImgSize()*0.5f;
		Zoom(center, zoomKf);
	}
	public void ZoomOut()
	{
		var center = GetImgPosition() + GetImgSize()*0.5f;
		Zoom(center, 1 / zoomKf);
	}

	private Vector2 GetImgPosition()
	{
		return image.anchoredPosition;
	}

	/// <summary>
	/// Scaled size, using localScale.x for both axes.
	/// </summary>
	private Vector2 GetImgSize()
	{
		return image.rect.size * image.transform.localScale.x;
	}

	private void DeltaImgPosition(Vector2 delta)
	{
		Vector2 newPos = image.anchoredPosition + delta;
		image.anchoredPosition = newPos;
	}

	/// <summary>
	/// Example: at scale 45, factor 1.2 would give 54, which is above maxZoom, so the factor
	/// becomes 50/45 ≈ 1.11. For an offset d from the position to the pointer, shifting the
	/// position by d − d·value keeps that point under the pointer: with d = (100,100) and value
	/// 1.2, the image moves by (−20,−20).
	/// </summary>
	private void Zoom(Vector2 mousePosInPicCoords, float value)
	{
		var newScale = image.transform.localScale.x * value;
		var minZoom = CalculateMinZoom();
		if (newScale > maxZoom)
		{
			value = maxZoom / image.transform.localScale.x;
		}
		else if (newScale < minZoom)
		{
			value = minZoom / image.transform.localScale.x;
		}
		var deltaFromImageCenter = mousePosInPicCoords - GetImgPosition();
		var deltaPos = deltaFromImageCenter - deltaFromImageCenter*value;
		image.transform.localScale *= value;
		DeltaImgPosition(deltaPos);
	}

	/// <summary>
	/// The scale at which the whole image fits the screen, times 0.5. Example: a 2000x1000 image on
	/// a 1000x800 screen gives min(0.5, 0.8)·0.5 = 0.25.
	/// </summary>
	private float CalculateMinZoom()
	{
		var imgSize = image.rect.size;
		return Mathf.Min(UnityHelpersShared.ui3ScreenWidth / imgSize.x, UnityHelpersShared.ui3ScreenHeight / imgSize.y) * MinZoom_RelativeToScreen ;
	}

	public bool Click(Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		OnDoubleClick?.Invoke();
		return true;
	}

	public bool Press(Vector2 mouse)
	{
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND_HOLD );

		return true;
	}

	public bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND );

		return true;
	}

	/// <summary>
	/// The first delta is applied at once, so the movement that started the drag is not lost.
	/// </summary>
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		Drag(mouseFrom, delta);
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		DeltaImgPosition(delta);
	}

	public void FinishDrag()
	{
	}

	/// <summary>
	/// Right clicks are never consumed here.
	/// </summary>
	bool IGestureHandler2.RightClick(Vector2 mouse)
	{
		return false;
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
		FinishDrag(false);
	}

	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{ 
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND_HOLD );

		return DragStart( mouseFrom, delta );
	}

	/// <summary>
	/// The hold cursor is set again on every secondary drag update, not only at the start.
	/// </summary>
	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		CursorManager.SetCursor( CursorManager.CURSOR.eHAND_HOLD );

		Drag( mouseFrom, delta );
	}

	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
		FinishDrag(canceled);
	}

	/// <summary>
	/// The cancel flag is ignored, and both overloads end in the same empty method.
	/// </summary>
	public void FinishDrag(bool canceled)
	{
		FinishDrag();
	}
}
