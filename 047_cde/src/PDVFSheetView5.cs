/*
 * Shows one page of a vector document on a UI Image and maps user input and focus requests onto
 * the document view that renders it. Init must run before Visible is set to true. Refresh reuses
 * the open document when the path and multipage flag match; otherwise it opens a new one
 * asynchronously and adopts the result only if it still matches the latest request. The current
 * docView and lastMargins are shared by every conversion between relative sheet coordinates and
 * local pixel positions. Update renders each frame. Linking a second view swaps the image material
 * to a compare shader that is fed the other document's texture.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using aux;
using markup.create;

/// <summary>
/// Static revision values shared process-wide, both held as strings.
/// </summary>
public static class RevisionHolder
{
	public static string revisionN = "0";
	public static string revisionHash = "";
}

/// <summary>
/// Immutable bundle of sheet-load options that holds the page as a bare index; Convert turns it
/// into SheetLoadInPresenterData2 once the rotation is known.
/// </summary>
public struct SheetLoadInPresenterData1
{
	public readonly AnySheetPresenter presenter;
	public readonly bool useMulipagedViewer;
	public readonly int pageIndex;
	public readonly bool tryLoadFirstPage;
	public readonly bool tryUseLoadedFilePath;
	public readonly loader.ISheetSuccessHandler handler;
	public readonly bool tryLoadCdeVersionLabelOnFileLoad;
	public readonly SheetViewType viewType;
	public readonly MarkupsFilterMode pyre2dMode;
	public readonly bool isHalftone;

	public SheetLoadInPresenterData1(AnySheetPresenter presenter, bool useMulipagedViewer, int pageIndex, bool tryLoadFirstPage, bool tryUseLoadedFilePath, bool tryLoadCdeVersionLabelOnFileLoad,
		loader.ISheetSuccessHandler handler, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone)
	{
		this.presenter = presenter;
		this.useMulipagedViewer = useMulipagedViewer;
		this.pageIndex = pageIndex;
		this.tryLoadFirstPage = tryLoadFirstPage;
		this.tryUseLoadedFilePath = tryUseLoadedFilePath;
		this.tryLoadCdeVersionLabelOnFileLoad = tryLoadCdeVersionLabelOnFileLoad;
		this.handler = handler;
		this.viewType = viewType;
		this.pyre2dMode = pyre2dMode;
		this.isHalftone = isHalftone;
	}

	/// <summary>
	/// Copies every option unchanged and pairs pageIndex with the given rotation into a Page; for
	/// example, pageIndex 2 and rotation 90 give new Page(2, 90).
	/// </summary>
	public SheetLoadInPresenterData2 Convert(int pageRotation)
	{
		return new SheetLoadInPresenterData2(presenter, useMulipagedViewer, new Page(pageIndex, pageRotation),
			tryLoadFirstPage, tryUseLoadedFilePath, tryLoadCdeVersionLabelOnFileLoad, handler, viewType, pyre2dMode, isHalftone);
	}
}

/// <summary>
/// Same load options, but the presenter is typed as IVectorLoader and the page index and rotation
/// travel together in one Page.
/// </summary>
public struct SheetLoadInPresenterData2
{
	public readonly IVectorLoader presenter;
	public readonly bool useMulipagedViewer;
	public readonly Page page;
	public readonly bool tryLoadFirstPage;
	public readonly bool tryUseLoadedFilePath;
	public readonly loader.ISheetSuccessHandler handler;
	public readonly bool tryLoadCdeVersionLabelOnFileLoad;
	public readonly SheetViewType viewType;
	public readonly MarkupsFilterMode pyre2dMode;
	public readonly bool isHalftone;

	public SheetLoadInPresenterData2(IVectorLoader presenter, bool useMulipagedViewer, Page page, bool tryLoadFirstPage, bool tryUseLoadedFilePath,
		bool tryLoadCdeVersionLabelOnFileLoad,
		loader.ISheetSuccessHandler handler, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone)
	{
		this.presenter = presenter;
		this.useMulipagedViewer = useMulipagedViewer;
		this.page = page;
		this.tryLoadFirstPage = tryLoadFirstPage;
		this.tryUseLoadedFilePath = tryUseLoadedFilePath;
		this.tryLoadCdeVersionLabelOnFileLoad = tryLoadCdeVersionLabelOnFileLoad;
		this.handler = handler;
		this.viewType = viewType;
		this.pyre2dMode = pyre2dMode;
		this.isHalftone = isHalftone;
	}
}

public class PDVFSheetView5 : MonoBehaviour, ISheetView, IBasicSheetView, IGestureHandler2, IGestureHandlerBase, IZoomButtonsHandler, IHaveInertia, IVectorTexureView
{
	private const float DefaultZoom = 1f;
	private static readonly Vector2 DefaultOffset = Vector2.zero;

	/// <summary>
	/// Gates Init so it only begins when CheckCanBeginInit allows it; setting Visible to true
	/// without Init only logs an error and still continues.
	/// </summary>
	private readonly InitGuard initGuard = new InitGuard("PDVFSheetView5");

	/// <summary>
	/// Starts with an empty handler so DoubleClick can raise it without a null check; the align
	/// event below is raised with ?.Invoke instead.
	/// </summary>
	public event Action OnDoubleClick = () => { };
	public event Action<Vector2> OnDragDuringCompareAlignPoints;

	/// <summary>
	/// Reads the panel's active state. Setting it to true also restarts HideImageUntilRendered, so
	/// the image stays hidden until docView reports a render; setting it to false only deactivates
	/// the panel.
	/// </summary>
	public bool Visible
	{
		get => panel.activeSelf;
		set
		{
			panel.SetActive(value);
			if (value)
			{
				if (!initGuard.CheckMustBeInited())
				{
					Debug.LogError("not initialized PDVFSheetView5 before set Visible=true");
				}

				StartRoutine();
			}
		}
	}

	/// <summary>
	/// Runs the coroutine on a holder object that is created on the first call and reused
	/// afterwards; each call starts a new coroutine and does not stop earlier ones.
	/// </summary>
	void StartRoutine()
	{
		if (dummycoroutineMonobeh == null)
		{
			var go = new GameObject("PDVFSheetView5 coroutineHolder");
			dummycoroutineMonobeh = go.AddComponent<DummyCoroutineHolder>();
		}

		dummycoroutineMonobeh.StartCoroutine(HideImageUntilRendered());
	}

	/// <summary>
	/// Keeps img disabled while docView renders and enables it again only if the view is still
	/// visible, so hiding the panel during the wait leaves the image off.
	/// </summary>
	System.Collections.IEnumerator HideImageUntilRendered()
	{
		img.enabled = false;
		if (docView != null)
		{
			yield return docView.WaitForRendered();
		}

		if (Visible) img.enabled = true;
	}

	/// <summary>
	/// Material copies are made only for the enabled features; otherwise compareMaterial or
	/// halftoneMaterial stays null. A Canvas ancestor is required, and the quit subscription closes
	/// the document when the app exits.
	/// </summary>
	public void Init(bool canUseCompare, bool canUseHalftone)
	{
		if (!initGuard.CheckCanBeginInit()) return;

		if (canUseCompare) compareMaterial = new Material(compareMaterialPrefab);
		if (canUseHalftone) halftoneMaterial = new Material(halftoneMaterialPrefab);
		EventsShared.OnQuit += OnAppQuit;
		canvas = GetComponentInParent<Canvas>().transform as RectTransform;
		imgTransform = img.transform as RectTransform;
		// Only logs an error; Init still completes when the image has children.
		if (imgTransform.childCount > 0)
		{
			Debug.LogError("GetRelaviteBounds wont work if children are present!");
		}

		initGuard.SetInitDone();
	}

	[SerializeField] private GameObject panel;
	[SerializeField] private RectTransform sheetAreaCenterAnchor;
	[SerializeField] private Image img;
	[SerializeField] private Material compareMaterialPrefab;
	[SerializeField] private Material halftoneMaterialPrefab;

	private RectTransform canvas;
	private RectTransform imgTransform;

	/// <summary>
	/// Needs a loaded docView and uses the current lastMargins.
	/// </summary>
	public float GetCurrentRelativeZoomAdjustedByMargins()
	{
		return docView.GetRelativeZoomAdjustedByMargins(lastMargins);
	}

	/// <summary>
	/// Converts docView's pixel position back into relative sheet coordinates.
	/// </summary>
	public Vector2 GetCurrentUVPositionAdjustedByMargins()
	{
		return TransformLocal2Relative(docView.Position);
	}

	/// <summary>
	/// Zooms around the centre of sheetAreaCenterAnchor in canvas space by 1.3; ZoomOut uses 1/1.3,
	/// about 0.77.
	/// </summary>
	public void ZoomIn()
	{
		Vector2 mouse = UIHelperShared.GetRelaviteBounds(canvas, sheetAreaCenterAnchor).center;
		Zoom(mouse, zoomKf);
	}

	public void ZoomOut()
	{
		Vector2 mouse = UIHelperShared.GetRelaviteBounds(canvas, sheetAreaCenterAnchor).center;
		Zoom(mouse, 1f / zoomKf);
	}

	/// <summary>
	/// When docView reports no change, nothing else happens; otherwise the image is rebound to
	/// docView.Texture, and SetTexture skips that if the texture is the same.
	/// </summary>
	public void ChangeViewport(Vector2 viewportUiSize)
	{
		if (!docView.ChangeViewport(viewportUiSize)) return;

		SetTexture(docView.Texture);
	}

	public void MoveByDocumentDelta(Vector2 delta)
	{
		// Flips y with the same sign convention Drag uses, then calls Update so the render happens
		// now instead of on the next frame.
		delta.y = -delta.y;
		docView?.AddDeltaPosition(delta);
		Update();
	}

	/// <summary>
	/// A null texture destroys the sprite. The same texture keeps the current sprite. A different
	/// texture replaces the sprite and hides the image again until it is rendered.
	/// </summary>
	public void SetTexture(Texture2D texture)
	{
		if (texture == null)
		{
			Destroy(img.sprite);
			img.sprite = null;
			return;
		}

		if (img.sprite == null || img.sprite.texture != texture)
		{
			if (img.sprite != null)
			{
				Destroy(img.sprite);
			}

			img.sprite = aux.TextureHelper.CreateSprite(texture);
			StartRoutine();
		}
	}

	/// <summary>
	/// TryLinkCompareSheets reads this on the other view to confirm that it already shows an image.
	/// </summary>
	protected Texture Texture => img.sprite != null ? img.sprite.texture : null;

	public string SheetPath => docView?.DocumentPath;

	public Vector2 SheetExtents => GetExtents();

	public bool IsPDVF() => true;

	public void SetWheelIsZoom(bool wheelIsZoom) => this.wheelIsZoom = wheelIsZoom;

	public int? GetPage() => docView?.Page;

	public VectorSheetData? GetData() => docView != null ? new VectorSheetData(docView.Page, docView.PagesCount, docView.Rotation) : default(VectorSheetData?);
	/// <summary>
	/// Falls back to Vector2.one with an error when no document is open or its extents are not
	/// known yet.
	/// </summary>
	public Vector2 GetExtents()
	{
		if (Extents != null) return Extents.Value;

		Debug.LogError("load sheet first");
		return Vector2.one;
	}

	public bool HasExtents => Extents != null;

	/// <summary>
	/// An x extent of 0 is treated as not yet loaded.
	/// </summary>
	Vector2? Extents => docView != null && docView.Extents.x != 0
		? docView.Extents
		: default(Vector2?);

	public void SetMargins(RectOffset margins) => lastMargins = margins;
	public RectOffset GetMargins() => lastMargins;
	public void Refresh(string documentPath, bool multipage, int pageIdx, int rotation, Vector2 viewportUiSize, Action<VectorDocumentProcessor.OpenResultCode> onOpened = null, string sheetUuid = null, int sheetRevisionId = 0)
	{
		// Same document and same multipage flag: resets zoom and offset and switches page in
		// place; sheetUuid, sheetRevisionId and viewportUiSize are used only when a new view is
		// created.
		if (docView != null && docView.DocumentPath == documentPath && docView.IsMultipage == multipage)
		{
			ApplyDefaultZoomAndOffset();
			docView.OpenPage(pageIdx, rotation, onOpened);
			return;
		}

		Close();
		// The request is stored in the field and captured by the callback. If Refresh(A,0) is
		// followed by Refresh(B,0) before A opens, A's callback compares {A,0} with {B,0}, closes
		// A's view and reports Unexpected.
		var tmpReqSheetInfo = new RequestedSheetInfo {path = documentPath, pageIdx = pageIdx};
		requestedSheetInfo = tmpReqSheetInfo;
		DocumentViewBase.Create(this, documentPath, pageIdx, multipage, rotation,
			(result, dv) => { OnDocumentViewBaseCreated(result, dv, tmpReqSheetInfo, onOpened); },
			sheetUuid, sheetRevisionId, viewportUiSize);
	}

	private void OnDocumentViewBaseCreated(VectorDocumentProcessor.OpenResultCode result, DocumentViewBase dv, RequestedSheetInfo tmpReqSheetInfo,
		Action<VectorDocumentProcessor.OpenResultCode> onOpened)
	{
		// Ends up true only when the created view is adopted.
		var force2Close = false;
		
		const VectorDocumentProcessor.OpenResultCode success = VectorDocumentProcessor.OpenResultCode.Success;
		// Adopts the view only on success and only when it answers the most recent request; the
		// position handler is wired only to views created here.
		if (result == success && requestedSheetInfo.Equals(tmpReqSheetInfo))
		{
			force2Close = true;
			SetDocView(dv);
			docView.OnPositionChanged = HandleSheetPositionUpdated;
			ApplyDefaultZoomAndOffset();
		}
		
		// Stale or failed views are closed. A stale success is reported as Unexpected so the
		// caller does not treat it as opened.
		if (!force2Close)
		{
			dv?.Close();
			if (result == success)
			{
				result = VectorDocumentProcessor.OpenResultCode.Unexpected;
			}
		}

		// Called for every outcome, including failures.
		if (onOpened != null)
		{
			onOpened(result);
		}
	}

	/// <summary>
	/// Relative zoom 1 and offset zero; Refresh applies this before OpenPage when it reuses the
	/// view.
	/// </summary>
	private void ApplyDefaultZoomAndOffset()
	{
		docView.SetRelativeZoom(DefaultZoom);
		docView.SetPosition(DefaultOffset);
	}

	/// <summary>
	/// Unlike MoveByDocumentDelta, does not flip y and does not render immediately.
	/// </summary>
	public void AddDeltaPosition(Vector2 delta)
	{
		docView?.AddDeltaPosition(delta);
	}

	/// <summary>
	/// Only marks the render as stale; the next Render call in Update redraws it.
	/// </summary>
	public void RefreshRender()
	{
		docView?.InvalidateRender();
	}

	public void Clear() => Close();

	public System.Collections.Generic.IEnumerable<Edge> GetPageSegments() => docView?.GetPageSegments();

	#region guestures

	/// <summary>
	/// Mouse-down blocking and right clicks are declined; Click returns true without acting.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse) => false;

	public bool Click(Vector2 mouse) => true;

	public bool RightClick(Vector2 mouse) => false;

	public bool DoubleClick(Vector2 mouse)
	{
		OnDoubleClick();
		return true;
	}

	public bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
		return true;
	}

	/// <summary>
	/// Tells docView a drag started, then applies the first delta through Drag so the initial
	/// movement is not lost.
	/// </summary>
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
		docView?.StartDrag();
		Drag(mouseFrom, delta);
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (docView != null)
		{
			// Inverts y before use. In align mode the sheet does not move; the delta is converted
			// to document points and raised to listeners.
			delta.y *= -1;
			if (isAlignMode)
			{
				OnDragDuringCompareAlignPoints?.Invoke(docView.ConvertPixelsToPoints(delta));
			}
			else
			{
				docView.AddDeltaPosition(delta);
			}
		}

		Update();
	}

	/// <summary>
	/// Raises the align event with the delta converted to points, without the y flip Drag applies;
	/// outside align mode it does nothing.
	/// </summary>
	public void AlignArrow(Vector2 delta)
	{
		if (isAlignMode)
		{
			OnDragDuringCompareAlignPoints?.Invoke(docView.ConvertPixelsToPoints(delta));
		}
	}

	public void FinishDrag(bool canceled)
	{
		docView?.StopDrag();
	}

	bool IGestureHandler2.PressPrimary(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
		return true;
	}

	void IGestureHandler2.PressUpPrimary()
	{
	}

	/// <summary>
	/// Pan and secondary drag reuse the primary drag path; FinishPan always passes canceled as
	/// false.
	/// </summary>
	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => DragStart(mouseFrom, delta);

	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) => Drag(mouseFrom, delta);

	void IGestureHandler2.FinishPan() => FinishDrag(false);

	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) =>
		DragStart(mouseFrom, delta);

	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) => Drag(mouseFrom, delta);

	void IGestureHandler2.FinishDragSecondary(bool canceled) => FinishDrag(canceled);
	
	#endregion

	/// <summary>
	/// Fits the document into the viewport minus the current margins.
	/// </summary>
	public void Fit()
	{
		if (docView != null)
		{
			Rect fitRect = GetFitRect();
			docView.Fit(fitRect);
		}
	}

	public void MoveToPositionNow(Vector2 pos)
	{
		if (docView != null)
		{
			docView.SetPosition(TransformRelative2Local(pos));
			docView.InvalidateRender();
		}
	}

	/// <summary>
	/// True while MoveToPositionAnim runs; OnFinishMove clears it.
	/// </summary>
	public bool IsMoving => movingRoutine != null;

	public void AnimateToPosition(Vector2 pos)
	{
		// Stops the previous animation so only one runs at a time; this one runs on this
		// component, not on the holder object.
		if (movingRoutine != null)
		{
			StopCoroutine(movingRoutine);
			movingRoutine = null;
		}

		var localPos = TransformRelative2Local(pos);
		movingRoutine = StartCoroutine(MoveToPositionAnim(localPos, OnFinishMove));
	}

	private void OnFinishMove()
	{
		movingRoutine = null;			
	}

	/// <summary>
	/// Maps relative coordinates, with x mirrored, to pixel offsets from the sheet centre that are
	/// shifted by unequal margins. With a 1000x500 rect, right margin 100, other margins 0 and pos
	/// (0.25,0.5): x becomes 0.75, giving (750,250), then (250,0) after centring, then (200,0)
	/// after the 50 px margin shift.
	/// </summary>
	protected Vector2 TransformRelative2Local(Vector2 pos)
	{
		pos.x = 1f - pos.x;
		Rect rect = GetDocumentRect();
		Vector2 res = new Vector2(pos.x * rect.width, pos.y * rect.height);
		res -= rect.size * 0.5f;
		if (lastMargins != null)
		{
			res.x -= (lastMargins.right - lastMargins.left) * 0.5f;
			res.y -= (lastMargins.bottom - lastMargins.top) * 0.5f;
		}

		return res;
	}

	/// <summary>
	/// Exact inverse of TransformRelative2Local: (200,0) becomes (250,0), then (750,250), then
	/// (0.75,0.5), and mirroring x gives (0.25,0.5). GetDocumentRect's unit-rect fallback keeps the
	/// divisors nonzero.
	/// </summary>
	Vector2 TransformLocal2Relative(Vector2 posPx)
	{
		if (lastMargins != null)
		{
			posPx.x += (lastMargins.right - lastMargins.left) * 0.5f;
			posPx.y += (lastMargins.bottom - lastMargins.top) * 0.5f;
		}

		Rect rect = GetDocumentRect();
		posPx += rect.size * 0.5f;
		Vector2 res = new Vector2(posPx.x / rect.width, posPx.y / rect.height);
		res.x = 1f - res.x;
		return res;
	}

	/// <summary>
	/// Zoom is applied first, so the position conversion reads the document rect after the zoom
	/// change.
	/// </summary>
	public void FocusOnPositionWithRelativeZoomAdjustedByMargins(Vector2 position, float zoom)
	{
		docView.SetRelativeZoomAdjustedByMargins(zoom, lastMargins);
		docView.SetPosition(TransformRelative2Local(position));
		docView.InvalidateRender();
	}

	/// <summary>
	/// focusRect is in relative units. The zoom is the largest that fits it into the fit rect,
	/// scaled by zoomKoeff and capped at the zoom for 200 points. With fitRect 800x600, initial
	/// size 1000x1000, focus size 0.5x0.5 and koeff 1: docSize is 500x500, giving min(1.6,1.2) =
	/// 1.2.
	/// </summary>
	public void FocusOnRect(Rect focusRect, float zoomKoeff)
	{
		if (docView == null) return;

		float maxZoom = GetZoomForPts(200);
		Rect fitRect = GetFitRect();
		Vector2 docSize = docView.InitialSize();
		docSize.Scale(focusRect.size);
		// A zero-area focus rect would divide by zero; with size one the ratio becomes large and
		// the maxZoom cap decides.
		if (Mathf.Approximately(docSize.sqrMagnitude, 0))
		{
			docSize = Vector2.one;
		}

		float newZoom = Math.Min(Math.Min(fitRect.size.x / docSize.x, fitRect.size.y / docSize.y) * zoomKoeff, maxZoom);
		docView.SetRelativeZoom(newZoom);
		docView.SetPosition(TransformRelative2Local(focusRect.center));
		docView.InvalidateRender();
	}

	/// <summary>
	/// Scales the initial size by pts/extents to get the size of a pts-wide area, then finds the
	/// zoom that fits it. With extents 1000x800, initial size 500x400, pts 200 and fitRect 800x600:
	/// adjusted size is 100x100, giving min(8,6) = 6.
	/// </summary>
	public float GetZoomForPts(float pts)
	{
		Vector2 initSize = docView.InitialSize();
		Rect fitRect = GetFitRect();
		Vector2 extents = docView.Extents;
		Vector2 s = new Vector2(pts / extents.x, pts / extents.y);
		Vector2 adjustedSize = initSize;
		adjustedSize.Scale(s);

		return Math.Min(fitRect.size.x / adjustedSize.x, fitRect.size.y / adjustedSize.y);
	}

	private Rect GetFitRect()
	{
		Rect r = docView.Viewport;
		r = lastMargins.Remove(r);
		return r;
	}

	public void FocusOnPosition(Vector2 pos, float points)
	{
		docView.SetRelativeZoom(GetZoomForPts(points), true);
		MoveToPositionNow(pos);
	}
	/// <summary>
	/// Linear move over 0.4 s from the current position. docView is checked every frame because the
	/// document can close mid-animation, and onFinish runs on every exit so movingRoutine is
	/// cleared.
	/// </summary>
	IEnumerator MoveToPositionAnim(Vector2 toPos, Action onFinish)
	{
		if (docView == null)
		{
			onFinish?.Invoke();
			yield break;
		}

		float time = .4f;
		float timeLeft = time;
		var startPos = docView.Position;
		while (timeLeft >= 0)
		{
			// After 0.1 s, timeLeft is 0.3 and t = 1 - 0.3/0.4 = 0.25.
			Vector2 newPos = Vector2.Lerp(startPos, toPos, 1 - timeLeft / time);
			if (docView == null)
			{
				onFinish?.Invoke();
				yield break;
			}

			docView.SetPosition(newPos);
			yield return null;
			timeLeft -= Time.deltaTime;
		}

		// The loop stops before t reaches exactly 1, so the exact target is set and a re-render is
		// requested.
		yield return null;
		if (docView != null)
		{
			docView.SetPosition(toPos);
			docView.InvalidateRender();
		}

		onFinish?.Invoke();
	}

	/// <summary>
	/// The unit rect is used when no document is open.
	/// </summary>
	public Rect GetDocumentRect()
	{
		return docView?.GetCurrentSheetRect(docView.Viewport.size) ?? new Rect(0, 0, 1, 1);
	}

	public Rect GetCurrentViewUV()
	{
		return docView?.GetCurrentViewUV() ?? new Rect(0, 0, 1, 1);
	}

	#region linked compare

	private Material compareMaterial;
	private Material halftoneMaterial;
	private DummyCoroutineHolder dummycoroutineMonobeh;
	/// <summary>
	/// When true, drags and arrows produce align events instead of moving the sheet.
	/// </summary>
	private bool isAlignMode = false;
	/// <summary>
	/// Kept here so SetDocView can reapply it to every newly adopted view.
	/// </summary>
	private Vector2 compareOffsetPoints;

	private const string MATERIAL_COMPARE_TEXTURE = "_SecondTex";
	private const string MATERIAL_FIRST_COLOR = "_Color";
	private const string MATERIAL_SECOND_COLOR = "_SecondColor";
	private const string MATERIAL_MODE = "_Mode";
	/// <summary>
	/// Values written to the shader's _Mode property by SetCompareSettings.
	/// </summary>
	private const int COMPARE_MODE_OVERLAY = 0;
	private const int COMPARE_MODE_ONLY_FIRST = 1;
	private const int COMPARE_MODE_ONLY_SECOND = 2;
	
	/// <summary>
	/// Property IDs are cached once, so the per-frame texture updates avoid string lookups.
	/// </summary>
	private static readonly int SecondTexID = Shader.PropertyToID(MATERIAL_COMPARE_TEXTURE);
	private static readonly int ModeID = Shader.PropertyToID(MATERIAL_MODE);
	private static readonly int ColorID = Shader.PropertyToID(MATERIAL_FIRST_COLOR);
	private static readonly int SecondColorID = Shader.PropertyToID(MATERIAL_SECOND_COLOR);

	/// <summary>
	/// Enabling replaces any material, including the compare one; disabling clears only the
	/// halftone material.
	/// </summary>
	public void ToggleHalftone(bool active)
	{
		if (active)
		{
			img.material = halftoneMaterial;
		}
		else
		{
			if (img.material == halftoneMaterial)
			{
				img.material = null;
			}
		}
	}

	/// <summary>
	/// Needs both documents loaded and the other view showing a texture; otherwise it returns false
	/// and changes nothing. The material is swapped before SetCompareSettings because that method
	/// only acts on the compare material.
	/// </summary>
	public bool TryLinkCompareSheets(PDVFSheetView5 pdvfView, SheetCompare.ModeSettings settings)
	{
		if (docView != null && pdvfView?.docView != null && pdvfView?.Texture != null)
		{
			docView.LinkUpdatesTo(pdvfView.docView);
			img.material = compareMaterial;
			RefreshCompareTexture();
			SetCompareSettings(settings);
			return true;
		}

		return false;
	}

	/// <summary>
	/// The texture last pushed to the shader; RefreshCompareTexture runs every frame and updates
	/// materials only when this differs.
	/// </summary>
	Texture lastLinkedTexture;

	private void RefreshCompareTexture()
	{
		var byDoc = docView?.GetTextureOfLinkedDoc();
		if (byDoc != lastLinkedTexture)
		{
			lastLinkedTexture = byDoc;
			compareMaterial.SetTexture(SecondTexID, byDoc);
			// materialForRendering can be a modified copy of img.material, so the texture goes to
			// both; the name check matches copies derived from the compare material.
			var curMaterial = img.materialForRendering;
			if (curMaterial != null && curMaterial.name.Contains(compareMaterial.name))
			{
				curMaterial.SetTexture(SecondTexID, byDoc);
			}
		}
	}

	/// <summary>
	/// Acts only while the compare material is rendering. Colors take precedence: overlay mode uses
	/// blue for the first sheet and red for the second, with helper-computed alphas. Otherwise
	/// single selects one sheet. With neither set, it only logs an error.
	/// </summary>
	public void SetCompareSettings(SheetCompare.ModeSettings settings)
	{
		var curMaterial = img.materialForRendering;
		if (curMaterial != null && curMaterial.name.Contains(compareMaterial.name))
		{
			if (settings.colors != null)
			{
				var colors = settings.colors.Value;
				var primaryColor = Color.blue;
				primaryColor.a = SheetCompare.Helper.GetCompareColorAlpha(colors, true);
				var secondaryColor = Color.red;
				secondaryColor.a = SheetCompare.Helper.GetCompareColorAlpha(colors, false);
				compareMaterial.SetInt(ModeID, COMPARE_MODE_OVERLAY);
				compareMaterial.SetColor(ColorID, primaryColor);
				compareMaterial.SetColor(SecondColorID, secondaryColor);
				curMaterial.SetInt(ModeID, COMPARE_MODE_OVERLAY);
				curMaterial.SetColor(ColorID, primaryColor);
				curMaterial.SetColor(SecondColorID, secondaryColor);
				return;
			}

			if (settings.single != null)
			{
				var mode = settings.single.Value == SheetCompare.MODE_SINGLE.FIRST_SHEET
					? COMPARE_MODE_ONLY_FIRST
					: COMPARE_MODE_ONLY_SECOND;
				compareMaterial.SetInt(ModeID, mode);
				curMaterial.SetInt(ModeID, mode);

				return;
			}

			Debug.LogError("Exception: SetCompareSettings null");
		}
	}

	public void SetCompareOffsetPoints(Vector2 compareOffsetPoints)
	{
		this.compareOffsetPoints = compareOffsetPoints;
		docView?.SetCompareOffsetPoints(compareOffsetPoints);
	}

	public void ToggleAlignModeForLinkedDocumment(bool alignMode)
	{
		isAlignMode = alignMode;
		docView?.SetAlignMode(alignMode);
	}

	/// <summary>
	/// After unlinking, the linked texture is read again so lastLinkedTexture and the shader follow
	/// the new state.
	/// </summary>
	public void UnlinkCompareSheet()
	{
		docView?.LinkUpdatesTo(null);
		if (img.material == compareMaterial)
		{
			img.material = null;
		}

		RefreshCompareTexture();
	}

	#endregion


	#region inertia and zoom

	/// <summary>
	/// Falls back to 1 when no document is open.
	/// </summary>
	public float WidthInPoints
	{
		get
		{
			if (docView != null)
			{
				return docView.WidthInPoints;
			}

			return 1;
		}
	}

	/// <summary>
	/// The gesture value is an increment; adding DefaultZoom makes it a factor, so 0.2 gives 1.2
	/// and -0.1 gives 0.9.
	/// </summary>
	public bool ZoomGesture(Vector2 center, float value)
	{
		Zoom(center, value + DefaultZoom);
		return true;
	}

	public bool Wheel(Vector2 center, float value)
	{
		SheetsHelper.WheelStrategy(wheelIsZoom, center, value, WheelZoom, DragStart, FinishDrag);
		return true;
	}
	
	bool wheelIsZoom = true;

	/// <summary>
	/// Only the sign matters: positive zooms by 1.3, zero or negative by 1/1.3.
	/// </summary>
	void WheelZoom(Vector2 center, float value)
	{
		if (value > 0)
		{
			Zoom(center, zoomKf);
		}
		else
		{
			Zoom(center, 1f/zoomKf);
		}
	}

	protected const float zoomKf = 1.3f;

	/// <summary>
	/// The pivot is the mouse offset from the image centre with y inverted. With the centre at
	/// (400,300) and the mouse at (500,200), the offset (100,-100) becomes (100,100).
	/// </summary>
	protected void Zoom(Vector2 uiMousePosition, float value)
	{
		if (docView != null)
		{
			var imgUiRect = imgTransform.ToUiRect(true);
			Vector2 imageCenteredRelativePos = uiMousePosition - imgUiRect.center;
			imageCenteredRelativePos.y = -imageCenteredRelativePos.y;
			docView.ChangeZoom(value, imageCenteredRelativePos);
		}
	}

	#endregion

	/// <summary>
	/// Runs each frame and is also called directly from Drag and MoveByDocumentDelta; it does
	/// nothing while hidden or with no document.
	/// </summary>
	void Update()
	{
		if (!Visible || docView == null) return;

		docView.Render();
		RefreshCompareTexture();
	}

	protected void Close()
	{
		SetDocView(null); //close
	}

	/// <summary>
	/// Closes the previous view before replacing it, rebinds the image texture or clears it, and
	/// reapplies the stored compare offset.
	/// </summary>
	void SetDocView(DocumentViewBase newDoc)
	{
		docView?.Close();
		docView = newDoc;
		if (docView != null)
		{
			SetTexture(newDoc.Texture);
		}
		else
		{
			SetTexture(null);
		}

		docView?.SetCompareOffsetPoints(compareOffsetPoints);
	}

	protected void OnAppQuit(bool silentQuit)
	{
		Close();
	}

	/// <summary>
	/// Starts as an empty RectOffset so conversions and GetFitRect work before SetMargins is
	/// called.
	/// </summary>
	private RectOffset lastMargins = new RectOffset();
	/// <summary>
	/// Null means no document is open; most members check for this, but some delegate without
	/// checking.
	/// </summary>
	protected DocumentViewBase docView;

	
	/// <summary>
	/// Value identity of one Refresh request, used to drop results from superseded requests.
	/// </summary>
	private struct RequestedSheetInfo : IEquatable<RequestedSheetInfo>
	{
		public string path;
		public int pageIdx;

		public bool Equals(RequestedSheetInfo other)
		{
			return path == other.path && pageIdx == other.pageIdx;
		}
	}
	
	private RequestedSheetInfo requestedSheetInfo;
	/// <summary>
	/// Notified through HandleSheetPositionUpdated each time an adopted docView changes position.
	/// </summary>
	private readonly SheetPositionRecievers recievers = new SheetPositionRecievers();
	private Coroutine movingRoutine;

	public void AddPositionReciever(ISheetPositionReciever mup)
	{
		recievers.AddMarkupContainer(mup);
	}

	public void PopPositionReciever(ISheetPositionReciever mup)
	{
		recievers.PopMarkupContainer(mup);
	}

	private void HandleSheetPositionUpdated()
	{
		recievers.CallSheetPositionUpdated();
	}

	public IVectorTexureView GetVectorTexureView() => this;

	/// <summary>
	/// Passes straight through to docView, so a document must be loaded.
	/// </summary>
	public System.Collections.Generic.IEnumerable<VectorDocumentProcessor.DocumentViewport> GetDocumentViewports() => docView.GetDocumentViewports();
	public fts.TextBlocks GetPageTextBlocks() => docView.GetPageTextBlocks();
}
