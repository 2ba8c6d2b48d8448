/*
 * Contracts for vector markups on a sheet or image. A drawable markup renders its parts into an
 * IMarkupTextureHolder and reports bounds and hits; selectable and draggable layers add selection
 * and handle dragging, and an editable markup joins them with text, stroke, fill and arrow props,
 * with pins built on top. Raw data turns into drawable or editable markups and into vim markup
 * data for saving, and a pack unpacks into raw data for a given sheet size. Recyclable handles,
 * lines and snaps place the selection visuals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup {

	public interface IDrawbleMarkup {
		List<VectorDocumentProcessor.MarkupData> GetRenderData ();
		bool UpdateIn (IMarkupTextureHolder holder, MarkupsViewDecorator mupView);
		bool ChangeMarkupLayerIn (IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer);
		void RemoveMarkupPartsIn (IMarkupTextureHolder holder, MarkupsViewDecorator mupView);
		IVectorMarkupDrawablePart TextExtentsPart_ToUpdate ();
		bool IsTextElement ();
		void RefreshWithTextExtents (float tWidth, float tHeight);
		Rect GetBounds ();
		bool UpdateRenderShape { get; set; }
		bool renderShapeChanged { get; set; }
		void OnBeforeRender ();
		void ChangeImageSize (Vector2 size);
		bool IsClicked (Vector2 pos);
		void ClearView ();
		int partsCount { get; }
		Vector2 imgSize { get; }
		/// <summary>
		/// Converts back to IRawData, whose GetDrawbleMarkup and GetEditableMarkup go the other
		/// way.
		/// </summary>
		IRawData Convert2Raw ();
		bool selectionChanged { get; set; }
	}

	public interface ISelectableMarkup : IDrawbleMarkup {
		bool ShowSelection { get; set; }
		void DrawSelection ();
	}

	public interface IDraggableMarkup : IDrawbleMarkup {
		bool Movable { get; }
		/// <summary>
		/// HandleData? is nullable, so callers must check HasValue before reading a handle.
		/// </summary>
		HandleData? GetHandleByPosition (Vector2 pos);
		bool IsRotationHandler (int handleIndx);
		void ShowIfRotationHandler (int handleIndx, Vector2 mouseposRelative);
		void ToggleSelection (HandleData handle, bool state);
		void ToggleHandlesVisible (bool select);
		/// <summary>
		/// SavePositionData, GetCurrentPositionData and SetPositionFromData work with IPositionData
		/// snapshots of the markup's position.
		/// </summary>
		void SavePositionData ();
		IPositionData GetCurrentPositionData ();
		void SetPositionFromData (IPositionData pData);
		void DragHandle (Vector2 p1, Vector2 p2, int handle);
		void Move (Vector2 offset);
		void OnStartDrag ();
		void OnMouseUp ();
	}

	/// <summary>
	/// ISelectableMarkup and IDraggableMarkup both extend IDrawbleMarkup, so an implementer
	/// provides one set of drawable members for both.
	/// </summary>
	public interface IEditableMarkup : IDraggableAndSelectableMarkup, ISelectableMarkup, IDraggableMarkup {
		/// <summary>
		/// Nullable, so a markup may report no statistics event.
		/// </summary>
		vim.StatActionType? StatisticsEvent { get; }
		/// <summary>
		/// Returns an IPinMarkup, which is itself an IEditableMarkup.
		/// </summary>
		IPinMarkup As2DPin ();
		bool CanEditText { get; }
		bool refreshRect { get; set; }
		MarkupChangePositionData GetChangePositionData ();
		void SaveProps ();
		void LoadProps ();
		bool IsClickedOnText (Vector2 pos);
		Vector2 GetMassCenter ();
		bool IsShift ();
		Vector2 GetHandlePosition (HandleIndex handleIndex);
		int GetRotateHandleIndex ();
		void CallInspector (create.IHasInspectors manager, bool dummyInspector, create.InspectorOpenData openData);
		float minThickness { get; }
		float maxThickness { get; }
		float thiknessToInt { get; }
		float ChangeTextSize (float curSize, float speed, float time);
		Vector2 relative2gui (Vector2 relative);
		string text { get; set; }
		vim.ColorTypeEnum eTextColor { get; set; }
		float textSize { get; set; }
		TextAlignmentEnum textAlignment { get; set; }
		float minTextSize { get; }
		float maxTextSize { get; }
		float textSizeToInt { get; }
		float strokeThickness { get; set; }
		/// <summary>
		/// strokeColor, fillColor and opacity are read-only, while the enum-typed eStrokeColor,
		/// eFillColor and eOpacity are settable.
		/// </summary>
		Color strokeColor { get; }
		vim.ColorTypeEnum eStrokeColor { get; set; }
		LineTypeEnum eStrokeType { get; set; }
		Color fillColor { get; }
		vim.ColorTypeEnum eFillColor { get; set; }
		float opacity { get; }
		OpacityTypeEnum eOpacity { get; set; }
		float arrowSize { get; set; }
		ArrowheadTypeEnum eArrowStart { get; set; }
		ArrowheadTypeEnum eArrowEnd { get; set; }
		bool hasCalloutBorder { get; set; }
		void Scale (float mod);
	}

	public interface IPinMarkup : IEditableMarkup {
		bool PinVisible { get; set; }
		Vector2 PinPosition { get; }
		float PinSize { get; set; }
		bool isStampPin { get; }
	}

	/// <summary>
	/// T must be a class implementing IDrawbleMarkup; the Predicate is applied to markups of that
	/// type.
	/// </summary>
	public interface IGetFrontMarkup<T> where T : class, IDrawbleMarkup {
		T GetFrontMarkupByCondition (Predicate<T> condition);
	}

	public interface IHasClickableIssueMarkups {
		MarkerComponent IsMouseOverIssueMarkup (Vector2 mouse);
	}

	public interface IHoverable {
		bool IsMouseTrasformedOverMarkup (Vector2 mouseTransformed);
	}

	/// <summary>
	/// Maps a screen point to local space, and local points or deltas back to screen space.
	/// </summary>
	public interface IMarkupMouseTransformer {
		Vector2 TransformPointToLocal (Vector2 pos);
		Vector2 TransformLocalDeltaToScreen (Vector2 pos);
		Vector2 TransformLocalPointToScreen (Vector2 pos);
	}

	public interface IMarkupTextureHolder {
		void SetTexture (Texture2D texture);
	}

	/// <summary>
	/// Unpack needs the sheet size and yields a list of IRawData.
	/// </summary>
	public interface IMarkupsPack : IVectorPack {
		List<IRawData> Unpack (Vector2 sheetSize);
	}

	public interface IRawData {
		IDrawbleMarkup GetDrawbleMarkup ();
		IEditableMarkup GetEditableMarkup (IUIData viewData);
		IEnumerable<vim.Marker.Markup> GetVimMarkupDataForIssueSave ();
		/// <summary>
		/// Returns pin data of type IIssuePinDataWithoutIndex rather than a bool.
		/// </summary>
		aux.MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin ();
	}

	/// <summary>
	/// ISelectionHandle, ISelectionLine and ISnap all extend this, so each can be recycled after
	/// use.
	/// </summary>
	public interface IRecyclable {
		void Recycle ();
	}

	public interface ISelectionHandle : IRecyclable {
		void ToggleSelection (bool selected);
		void SetPosition (Vector2 pos);
		Vector2 getPosition ();
	}

	public interface ISelectionLine : IRecyclable {
		void SetPosition (Vector2 p1, Vector2 p2);
		void SetAlpha (float a);
		void SetSelectionColor (Color col);
	}

	public interface ISnap : IRecyclable {
		void SetPosition (Vector2 p1);
	}
}
