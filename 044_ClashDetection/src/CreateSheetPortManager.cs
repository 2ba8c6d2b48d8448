/*
 * Runs a sheet-viewport editor in which the user places one rectangular port on a sheet and avoids
 * overlapping the ports already there. Show builds the sheet outline, the existing ports and the
 * editable port inside a refresh callback, then makes everything visible. Gestures go to an
 * EditSheetPortMode, and Update re-runs CheckIntersections when the port's shape changes.
 * CheckIntersections keeps the port on the sheet, colours overlapping ports red and enables Done
 * only when nothing overlaps. Ports come in and go out as UV rects relative to the sheet and are
 * stored in sheet space, where the width is 1.
 */
using markup;
using markup.create;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class CreateSheetPortManager : MarkupsShapeDrawer5WithUI<IEditableMarkup>, IGestureHandler2
{
	/// <summary>
	/// Shapes for the existing ports, rebuilt on every refresh; CheckIntersections tests the
	/// editable port against these and recolours them.
	/// </summary>
	[NonSerialized]
	private List<MPRect> otherPorts = new List<MPRect>();
	private CreateSheetPortUI ui;
	[NonSerialized]
	private MPViewPort currentPortBounds;
	/// <summary>
	/// Handles the gestures for currentPortBounds; it is null before Show and after Clear.
	/// </summary>
	private EditSheetPortMode currentMode;

	private Action<Rect> OnDone;
	private Action OnCancel;
	private Action OnRemoveAll;
	/// <summary>
	/// The sheet scaled to width 1, e.g. an 800x600 sheet gives (0, 0, 1, 0.75).
	/// </summary>
	private Rect sheetRect;
	/// <summary>
	/// Whether the port overlapped any other port at the last check; it decides which caption shows
	/// and whether Done can be clicked.
	/// </summary>
	private bool hasIntersection;

	[NonSerialized]
	private bool _visible = false;
	public override bool Visible
	{
		get => _visible;
		// Init must run first, because this setter uses ui.Container.
		set
		{
			_visible = value;
			base.Visible = _visible;
			ui.Container.SetActive(_visible);
		}
	}

	/// <summary>
	/// Maps each opacity level to a fraction from 0 to 1.
	/// </summary>
	static public Dictionary<OpacityTypeEnum, float> opacityValues = new Dictionary<OpacityTypeEnum, float>
	{
		{OpacityTypeEnum.None, 0f},
		{OpacityTypeEnum.Opacity10, 0.1f},
		{OpacityTypeEnum.Opacity20, 0.2f},
		{OpacityTypeEnum.Opacity30, 0.3f},
		{OpacityTypeEnum.Opacity40, 0.4f},
		{OpacityTypeEnum.Opacity50, 0.5f},
		{OpacityTypeEnum.Opacity60, 0.6f},
		{OpacityTypeEnum.Opacity70, 0.7f},
		{OpacityTypeEnum.Opacity80, 0.8f},
		{OpacityTypeEnum.Opacity90, 0.9f},
		{OpacityTypeEnum.Opacity100, 1f},
	};

	/// <summary>
	/// Call this once before Show; each call adds another set of button listeners.
	/// </summary>
	public void Init(MarkupsViewDecorator.TextureType textureType, CreateSheetPortUI ui)
	{
		base.Init(textureType);
		SetMarkupsType(MarkupLayerType.SHEET);
		this.ui = ui;

		ui.ButtonDone.onClick.AddListener(Done_clickCallback);
		ui.ButtonCancel.onClick.AddListener(Cancel_clickCallback);
		ui.ButtonRemoveAll.onClick.AddListener(RemoveAll_clickCallback);
	}

	/// <summary>
	/// viewUVRect is the starting port and existingViewPorts are the ports it must not overlap, all
	/// as UV rects of the sheet.
	/// </summary>
	public void Show(
		Action<Rect> OnDone,
		Action OnCancel,
		Action OnRemoveAll, 
		Rect viewUVRect,
		List<Rect> existingViewPorts,
		Vector2 sheetSize,
		IVectorTexureView sheetDrawer,
		Rect rect,
		float widthPoints,
		Rect? customVectorDocumentViewportUIRect
		)
	{
		this.OnDone = OnDone;
		this.OnCancel = OnCancel;
		this.OnRemoveAll = OnRemoveAll;
		sheetRect = new Rect(Vector2.zero, sheetSize/ sheetSize.x);
		this.widthPoints = widthPoints;
		// Reset so that the first check starts from the no-overlap state.
		hasIntersection = false;

		Action refreshCallback = null;

		refreshCallback += () =>
		{
			ui.ButtonRemoveAll.interactable = existingViewPorts.Count != 0;

			UpdateCaption();

			// The port is built with unit data and then placed from the UV rect.
			currentPortBounds = new MPViewPort(new ViewportMarkupData(Vector2.zero, Vector2.one), GetAuxData());
			SetPortByUV(currentPortBounds, viewUVRect);
			currentPortBounds.eOpacity = OpacityTypeEnum.Opacity20;
			currentPortBounds.eStrokeType = LineTypeEnum.None;
			currentPortBounds.eFillColor = ColorTypeEnum.LightBlue;

			MPRect sheet = new MPRect(new RectMarkupData(eRectType.RECT, sheetRect.center, sheetRect.size), GetAuxData());
			sheet.eOpacity = OpacityTypeEnum.None;
			sheet.eStrokeType = LineTypeEnum.Type1;
			sheet.eStrokeColor = ColorTypeEnum.Black;
			// The sheet width is 1, so this is 4 units of sheetSize, e.g. 0.005 for an 800-wide
			// sheet.
			sheet.strokeThickness = 4f / sheetSize.x;
			AddMarkup(sheet);

			// A new list, so shapes from an earlier refresh are no longer tested.
			otherPorts = new List<MPRect>();
			foreach (var existing in existingViewPorts)
			{
				MPRect shape = CreatePortByUV(existing);

				SetColor(shape, false);
				shape.eStrokeType = LineTypeEnum.None;

				AddMarkup(shape);
				otherPorts.Add(shape);
			}

			// The mode turns on selection and handles for the port.
			currentMode = new EditSheetPortMode(this, currentPortBounds);

			// The port is added directly to markups, not through AddMarkup like the other shapes.
			markups.Add(currentPortBounds);

			// Clamps the starting port and colours any overlaps right away.
			CheckIntersections();

		};

		Refresh(refreshCallback, sheetDrawer, rect, customVectorDocumentViewportUIRect);

		Visible = true;
	}

	public void Cancel()
	{
		OnCancel?.Invoke();
	}

	public List<IGestureHandler2> GetGestureHandlers()
	{
		return new List<IGestureHandler2> { this, ui.GesturesHandler5 };
	}

	/// <summary>
	/// Clears the callbacks so later button clicks do nothing, then Clear closes the mode.
	/// </summary>
	public void Close()
	{
		Visible = false;

		OnDone = null;
		OnCancel = null;

		Clear();
	}

	private void Done_clickCallback()
	{
		// Returns the port as a UV rect whose position is its lower-left corner.
		OnDone?.Invoke(GetPortUV(currentPortBounds));
	}

	private void Cancel_clickCallback()
	{
		Cancel();
	}

	private void RemoveAll_clickCallback()
	{
		// OnRemoveAll runs only when the user confirms.
		Action<bool> OnConfirmed = (remove) =>
		{
			if (remove)
			{
				OnRemoveAll?.Invoke();
			}
		};

		aux.Trace.Confirmation(aux.UserText.CreateSheetPortManager_RemoveAllOverlays, aux.UserText.Delete, aux.UserText.Cancel, OnConfirmed);
	}

	private void CheckIntersections()
	{
		Rect clampedViewport = default;
		// Turns the centre-based port into a corner-based Rect so it can be clamped against the
		// sheet.
		CreateSheetPortHelper.eRectIntersection clampResult = CreateSheetPortHelper.ClampRect_A_by_B(new Rect(currentPortBounds.center - currentPortBounds.size * 0.5f, currentPortBounds.size), sheetRect, out clampedViewport);
		// With no overlap with the sheet, or a port that covers the whole sheet, the port resets
		// to the full sheet; a partial overlap is cut to the sheet; any other result leaves the
		// port as it is.
		if (clampResult == CreateSheetPortHelper.eRectIntersection.EMPTY || clampResult == CreateSheetPortHelper.eRectIntersection.CONTAINS_B)
		{
			currentPortBounds.SetPosition(sheetRect.center, sheetRect.size);
		}
		else if (clampResult == CreateSheetPortHelper.eRectIntersection.PARTIAL)
		{
			currentPortBounds.SetPosition(clampedViewport.center, clampedViewport.size);
		}

		// The captions are updated only when the overlap state changes.
		bool hasIntersectionLastFrame = hasIntersection;
		hasIntersection = false;
		Rect viewport = new Rect(currentPortBounds.center - currentPortBounds.size * 0.5f, currentPortBounds.size);

		for (int i = 0; i < otherPorts.Count; ++i)
		{
			var rect = otherPorts[i];
			// MPRect.Position is a centre, so half the size is subtracted to get the corner.
			Rect r = new Rect(rect.Position - rect.Size * 0.5f, rect.Size);
			bool intersect = viewport.Overlaps(r);

			SetColor(rect, intersect);
			hasIntersection = hasIntersection || intersect;
		}

		if (hasIntersectionLastFrame != hasIntersection)
		{
			UpdateCaption();
		}

		// The port cannot be confirmed while it overlaps another port.
		ui.ButtonDone.interactable = !hasIntersection;
	}

	protected override void Update()
	{
		if (!Visible) return;

		// Overlap is checked again only when the port reports a changed render shape, for example
		// after a drag.
		if (currentPortBounds.renderShapeChanged && currentPortBounds.UpdateRenderShape)
		{
			CheckIntersections();
		}

		base.Update(); 
	}

	private void UpdateCaption()
	{
		ui.WarningCaption.gameObject.SetActive(hasIntersection);
		ui.InstructionCaption.gameObject.SetActive(!hasIntersection);
	}

	private void SetColor(MPRect shape, bool intersection)
	{
		if (intersection)
		{
			shape.eOpacity = OpacityTypeEnum.Opacity50;
			shape.eFillColor = ColorTypeEnum.Red;
			shape.eStrokeType = LineTypeEnum.Type1;
			// Stroke width is one point, since widthPoints points make up the sheet width of 1.
			shape.strokeThickness = 1f / widthPoints;
			shape.eStrokeColor = ColorTypeEnum.Red;
		}
		else
		{
			shape.eOpacity = OpacityTypeEnum.Opacity20;
			shape.eFillColor = ColorTypeEnum.LightBlue;
			shape.eStrokeType = LineTypeEnum.None;
			shape.eStrokeType = LineTypeEnum.Type1;
			shape.strokeThickness = 1f / widthPoints;
			shape.eStrokeColor = ColorTypeEnum.LightBlue;
		}
	}

	private void LateUpdate()
	{
		if (Visible)
		{
			// Selection is drawn after all Updates, so it follows the port as moved this frame.
			DrawSelection(markups);
		}
	}

	public override void Clear()
	{
		// The mode is closed before the markups are cleared, so handles and cursor state are reset
		// first.
		CancelCurrentMode();
		base.Clear();
	}

	private void CancelCurrentMode()
	{
		if (currentMode != null)
		{
			currentMode.Close();
			currentMode = null;
		}
	}

	/// <summary>
	/// Rescales only y, because x already runs from 0 to 1; with height 0.75, a port at corner
	/// (0.2, 0.3) with size (0.5, 0.6) gives (0.2, 0.4, 0.5, 0.8).
	/// </summary>
	private Rect GetPortUV(MPViewPort vport)
	{
		Vector2 center = vport.center - vport.size * 0.5f;
		Vector2 size = vport.size;
		center.y /= sheetRect.height;
		size.y /= sheetRect.height;
		return new Rect(center, size);
	}

	/// <summary>
	/// Inverse of GetPortUV for the centre: with height 0.75, UV centre (0.5, 0.7) becomes (0.5,
	/// 0.525).
	/// </summary>
	private void SetPortByUV(MPViewPort vport, Rect portUV)
	{
		Vector2 center = portUV.center;
		Vector2 size = portUV.size;
		center.y *= sheetRect.height;
		size.y *= sheetRect.height;
		vport.SetPosition(center, size);
	}

	private MPRect CreatePortByUV(Rect portUV)
	{
		Vector2 center = portUV.center;
		Vector2 size = portUV.size;
		center.y *= sheetRect.height;
		size.y *= sheetRect.height;

		return new MPRect(new RectMarkupData(eRectType.RECT, center, size), GetAuxData());
	}

	#region gestures
	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}

	public virtual bool Wheel(Vector2 center, float value)
	{
		return false;
	}

	/// <summary>
	/// This handler and the primary-button handlers below pass work to currentMode and return
	/// false, or do nothing, while hidden or with no mode.
	/// </summary>
	public bool Click(Vector2 mouse)
	{
		if (!Visible) return false;
		if (currentMode == null) return false;

		return currentMode.Click(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		if (!Visible) return false;
		if (currentMode == null) return false;

		return currentMode.DoubleClick(mouse);
	}

	public bool PressPrimary(Vector2 mouse) 
	{
		if (!Visible) return false;
		if (currentMode == null) return false;

		return currentMode.PressPrimary(mouse);
	}

	public void PressUpPrimary()
	{
		if (!Visible) return;
		if (currentMode == null) return;

		currentMode.PressUpPrimary();
	}

	public bool RightClick(Vector2 mouse)
	{
		if (!Visible) return false;
		if (currentMode == null) return false;

		return currentMode.RightClick(mouse);
	}
	
	public bool Hover(Vector2 mouse)
	{
		if (!Visible) return false;
		if (currentMode == null) return false;

		return currentMode.Hover(mouse);
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (!Visible) return false;
		if (currentMode == null) return false;

		return currentMode.DragStart(mouseFrom, delta);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (!Visible) return; 
		if (currentMode == null) return;

		currentMode.Drag(mouseFrom, delta);
	}
	
	public void FinishDrag(bool canceled)
	{
		if (!Visible) return;
		if (currentMode == null) return;

		currentMode.FinishDrag(canceled);
	}

	/// <summary>
	/// Pan and secondary-drag gestures are never taken.
	/// </summary>
	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return false;
	}

	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
	{
	}

	void IGestureHandler2.FinishPan()
	{
	}


	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		return false;
	}

	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
	}

	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
	}

	#endregion
}
