/*
 * Shows a sheet preview panel with zoom-in, zoom-out, fit and close buttons. Awake creates the
 * presenter from a prefab and connects the buttons. Either SetSheet overload starts loading: one
 * takes a cached file path plus page and rotation, the other a UUID. Both use the low-markups view
 * with no filtering and zero margins. Each change in the presenter's content state reroutes
 * gestures to the sheet view and guiTarget, or turns gestures off when nothing is loaded.
 */
using System;
using System.Collections.Generic;
using aux;
using loader;
using UnityEngine;
using UnityEngine.UI;

public class ImportSheetPreview5 : MonoBehaviour
{
	[SerializeField]
	private RectTransform previewTopBar;

	[SerializeField]
	private Button zoomIn;

	[SerializeField]
	private Button fitToScreen;

	[SerializeField]
	private Button zoomOut;

	[SerializeField]
	private Button close;

	[SerializeField]
	private GameObject container;

	[SerializeField]
	private Transform sheetPresenterParent;

	[SerializeField]
	private AnySheetPresenterUI sheetPresenterPrefab;

	[SerializeField]
	private GestureTargetHandler5 guiTarget;

	[SerializeField]
	private GestureSystem2 gestureSystem;

	private AnySheetPresenter presenter;

	private const bool useMulipagedViewer = false;

	/// <summary>
	/// This is read through the presenter on every access, so the zoom handlers always reach the
	/// view that is current.
	/// </summary>
	private ISheetView currentSheetView => presenter.sheetView;

	public float PreviewTopBarHeight => previewTopBar.sizeDelta.y;

	public bool Visible
	{
		get
		{
			return container.activeSelf;
		}
		set
		{
			container.SetActive(value);
			// Making the panel visible turns gestures on even with no content. Only a later
			// content change applies the content check again.
			gestureSystem.SetActive(value);
		}
	}

	/// <summary>
	/// The empty default delegate lets OnClose be invoked without a null check.
	/// </summary>
	public event Action OnClose = delegate
	{
	};

	private void Awake()
	{
		AnySheetPresenterUI anySheetPresenterUI = UnityEngine.Object.Instantiate(sheetPresenterPrefab, sheetPresenterParent);
		presenter = new AnySheetPresenter(anySheetPresenterUI, false, false);
		// The handler is registered right after the presenter is created, so the gesture state
		// follows every later content change.
		presenter.HasContent.SetHandlerAndCall(HandleLoadedChanged);
		zoomIn.onClick.AddListener(OnZoomIn);
		fitToScreen.onClick.AddListener(FitToScreenHandler);
		zoomOut.onClick.AddListener(OnZoomOut);
		close.onClick.AddListener(delegate
		{
			this.OnClose();
		});
	}

	public void ChangeViewport(Vector2 viewportUiSize)
	{
		presenter.ChangeViewport(viewportUiSize);
	}

	public void SetSheet(NN<string> path, int pageIndex, int rotation, ICde cdeObj, Vector2 viewportUiSize)
	{
		SheetLoadInputG<NN<string>> input = new SheetLoadInputG<NN<string>>(path, useMulipagedViewer: false, new Page(pageIndex, rotation), tryLoadFirstPage: false, new SheetSuccessHandler(null, GetMargins), SheetViewType.LowMarkups, MarkupsFilterMode.NoFilter, false);
		presenter.LoadVectorFromCachedFilePath(input, cdeObj, viewportUiSize);
	}

	public void SetSheet(string uuid, Vector2 viewportUiSize)
	{
		SheetSuccessHandler sheetSuccessHandler = new SheetSuccessHandler(null, GetMargins);
		presenter.Load(new SheetUUID(uuid), useMulipagedViewer: false, tryLoadFirstPage: false, sheetSuccessHandler, SheetViewType.LowMarkups, MarkupsFilterMode.NoFilter, isHalftone: false, viewportUiSize);
	}

	private void HandleLoadedChanged(bool loaded)
	{
		RefreshGestureSystem();
	}

	private void RefreshGestureSystem()
	{
		if (presenter.HasContent.Value)
		{
			// The sheet view comes before guiTarget in the handler list given to the gesture
			// system.
			gestureSystem.Refresh(new List<IGestureHandler2> { (IGestureHandler2)currentSheetView, (IGestureHandler2)guiTarget });
			gestureSystem.SetActive(active: true);
		}
		else
		{
			gestureSystem.SetActive(active: false);
		}
	}

	/// <summary>
	/// Every side gets a zero margin for both SetSheet overloads.
	/// </summary>
	private RectOffset GetMargins()
	{
		return new RectOffset(0, 0, 0, 0);
	}

	public void Clear()
	{
		ClearCurrentSheetView();
	}

	private void ClearCurrentSheetView()
	{
		presenter.AbortLoadingAndClear(showUI: false);
	}

	/// <summary>
	/// The ?. skips the zoom step when there is no current sheet view. The same holds for zoom out
	/// and fit.
	/// </summary>
	private void OnZoomIn()
	{
		((IZoomButtonsHandler)currentSheetView)?.ZoomIn();
	}

	private void OnZoomOut()
	{
		((IZoomButtonsHandler)currentSheetView)?.ZoomOut();
	}

	private void FitToScreenHandler()
	{
		((IZoomButtonsHandler)currentSheetView)?.Fit();
	}
}
