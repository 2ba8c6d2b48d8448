/*
 * Declares the contract for a sheet view. Besides the gesture, zoom-button and inertia handling
 * from its base interfaces, it covers animated and delta movement, viewport changes, document and
 * UV rectangles, margin-adjusted focus and zoom, position receivers, render refresh, and the
 * page's segments and text blocks.
 */
using System;
using System.Collections.Generic;
using aux;
using fts;
using UnityEngine;
using ralveto;
using markup.create;

public interface ISheetView : IBasicSheetView, IGestureHandler2, IZoomButtonsHandler, IHaveInertia {

	event Action OnDoubleClick;
	void AnimateToPosition (Vector2 pos);
	bool IsMoving { get; }
	Rect GetDocumentRect ();
	float WidthInPoints { get; }
	void AddPositionReciever(ISheetPositionReciever mup);
	void PopPositionReciever(ISheetPositionReciever mup);
	string SheetPath { get; }
	bool HasExtents { get; }
	Vector2 SheetExtents { get; }
	Rect GetCurrentViewUV();
	IVectorTexureView GetVectorTexureView();
	void RefreshRender();
	IEnumerable<Edge> GetPageSegments();
	TextBlocks GetPageTextBlocks();
	void ChangeViewport (Vector2 viewportUiSize);
	void MoveByDocumentDelta (Vector2 delta);
	void FocusOnPositionWithRelativeZoomAdjustedByMargins (Vector2 position, float zoom);
	Vector2 GetCurrentUVPositionAdjustedByMargins ();
	float GetCurrentRelativeZoomAdjustedByMargins ();
}
