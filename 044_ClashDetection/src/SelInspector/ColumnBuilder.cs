/*
 * Lays out the header columns of an inspector table and turns pointer input into column resizing
 * and reordering. The first column sits in a main area whose width is that column plus a fixed
 * strip. The other columns fill a scrolling area sized to their summed widths. A drag goes through
 * ConsumeDragStart, then ConsumeDrag for each move, then ConsumeDrop. These share
 * DraggedColumnIndex, the border-drag flag and the start values. Resizes are queued through a flag
 * and applied in Update, but only while the builder is set visible.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;
using ui.screens.SceneAndScheduler;

namespace SelInspector
{
	public class ColumnBuilder : MonoBehaviour
	{
		/// <summary>
		/// Added to the main column's width when the main area is sized.
		/// </summary>
		private const float BUTTON_COLUMNS_WIDTH = 90f;

		[SerializeField] private LayoutElement			myLayout;
		[SerializeField] private RectTransform			addHeaderRT; // Родитель для SelectionInspectorElementHeaderColumn
		public SelectionInspectorElementHeaderColumn pfColumn;
		public SelectionInspectorElementHeaderColumn mainColumn;
		[SerializeField] private SelectionInspectorElementRowMainColumn	pfMainRow;
		[SerializeField] private SelectionInspectorElementAddRowContainer pfRow;
		[SerializeField] private SelectionInspectorElementBtnRemove pfRemoveBtn;
		[SerializeField] private Transform				removeColumnParent;

		public MyScroll scrollRect;
		public MyScroll addScrollRect;
		public Transform additionalHeadersParent;
		/// <summary>
		/// Set by border drags, drops and RedrawColumns, and consumed in Update, so several
		/// requests in one frame give a single resize.
		/// </summary>
		private bool	needToResize;

		public IReadOnlyList<ColumnPresenter> Columns => columns;
		private bool rightBorderDragged;
		private int selectedColumnIndex;
		private List<ColumnPresenter> columns;
		private float startDragX;
		private float rightBorderWidthOnStartDrag;
		/// <summary>
		/// -1 means no drag is in progress; otherwise it is the index in columns of the column
		/// being dragged.
		/// </summary>
		[HideInInspector] public int DraggedColumnIndex = -1;
		private WidthChangeObserver contentWidthObserver;
		private ScrollOnBorder scrollOnBorder;

		public event System.Action OnWidthChanged;
		public event System.Action<int, int> OnChangeHeaderPosition;

		private void Awake() {
			// The observer calls ResizeAddArea when the viewport width changes, so the content
			// stays at least as wide as the viewport.
			contentWidthObserver = new WidthChangeObserver(addScrollRect.viewport);
			contentWidthObserver.OnChanged += ResizeAddArea;
			// Edge scrolling is horizontal only; the header strip is shrunk by 5% on each side to
			// form the zone outside which scrolling starts.
			scrollOnBorder = new ScrollOnBorder(addScrollRect, addHeaderRT, 0.05f, true, false);
		}
		private bool IsActive;

		/// <summary>
		/// Keeps the caller's list by reference, so later additions or reorders in it are seen here
		/// without relinking.
		/// </summary>
		public void LinkColumnsList(List<ColumnPresenter> columns)
		{
			this.columns = columns;
		}
		public void RedrawColumns() {
			needToResize = true;
		}
		private void Update()
		{
			// While hidden, queued resizes stay pending and the viewport width is not checked
			// until SetIsVisible(true).
			if (!IsActive) return;

			if (needToResize) {
				needToResize = false;
				ResizeContent();
			}
			contentWidthObserver.Tick();
		}
		public void ResizeContent() {
			ResizeMainArea();
			ResizeAddArea();
		}
		private void ResizeMainArea() {
			float width = BUTTON_COLUMNS_WIDTH + mainColumn.Width;
			myLayout.preferredWidth = width; // Тут может отваливаться от min/max preferred
			OnWidthChanged?.Invoke();
		}
		/// <summary>
		/// Index 0 is skipped because the first column lives in the main area. Example: with
		/// viewport 600, extra columns of 200 and 150 give a content width of 600. With 400 and 350
		/// the width is 750 and the strip can scroll.
		/// </summary>
		private void ResizeAddArea() {
			float sum = 0f;
			float maxWidth = addScrollRect.viewport.rect.width;
			for (int i = 1; i < columns.Count; i++)
			{
				sum += columns[i].GetWidth();
			}
			Vector2 delta = addScrollRect.content.sizeDelta;
			delta.x = Mathf.Max(maxWidth, sum);
			// A view scrolled fully right before the resize stays pinned to the right edge after
			// the width changes.
			float prevNormPos = addScrollRect.horizontalNormalizedPosition;
			addScrollRect.content.sizeDelta = delta;
			if (prevNormPos >= 1)
			{
				addScrollRect.horizontalNormalizedPosition = 1f;
			}
		}

		/// <summary>
		/// For each column the right border is tested before the body, so the border wins where the
		/// two overlap. The first column hit in list order decides the result.
		/// </summary>
		public HoverTarget ConsumeHover(Vector2 mouse) {
			HoverTarget result = HoverTarget.NONE;
			Vector2 mouseToUIScreen = UnityHelpersShared.AdoptUIToScreen(mouse);
			for (int i = 0; i < columns.Count; i++) {
				if (UnityHelpersShared.RectangleContainsScreenPoint(columns[i].RightBorderRT, mouseToUIScreen)) {
					result = HoverTarget.BORDER;
					break;
				}
				if (UnityHelpersShared.RectangleContainsScreenPoint(columns[i].RectTransform, mouseToUIScreen)) {
					result = HoverTarget.DRAGAREA;
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// A border hit starts a resize and records the pointer x and the current width. A body hit
		/// starts a reorder and reports the column width for the caller. selectedColumnIndex is
		/// reset so an old drop target is not reused.
		/// </summary>
		public DragResult ConsumeDragStart(Vector2 mousePos, Vector2 delta) {
			DragResult result = new DragResult(HoverTarget.NONE, 0);
			DraggedColumnIndex = -1;
			selectedColumnIndex = -1;
			Vector2 vector = UnityHelpersShared.AdoptUIToScreen(mousePos);
			for (int i = 0; i < columns.Count; i++) {
				ColumnPresenter columnPresenter = columns[i];
				if (UnityHelpersShared.RectangleContainsScreenPoint(columnPresenter.RightBorderRT, vector)) {
					result.TargetElement = HoverTarget.BORDER;
					DraggedColumnIndex = i;
					startDragX = mousePos.x;
					rightBorderWidthOnStartDrag = columnPresenter.Width;
					rightBorderDragged = true;
					break;
				}
				if (UnityHelpersShared.RectangleContainsScreenPoint(columnPresenter.RectTransform, vector)) {
					result.TargetElement = HoverTarget.DRAGAREA;
					DraggedColumnIndex = i;
					result.Width = columnPresenter.Width;
					rightBorderDragged = false;
					break;
				}
			}

			return result;
		}
		/// <summary>
		/// Routes each move to resizing or reordering according to what ConsumeDragStart hit; the
		/// result is NONE when no drag started.
		/// </summary>
		public DragResult ConsumeDrag(Vector2 mousePos, Vector2 delta) {
			DragResult result = new DragResult(HoverTarget.NONE, 0);
			if (DraggedColumnIndex >= 0) {
				if (rightBorderDragged) {
					ConsumeDragBorder(mousePos);
					result.TargetElement = HoverTarget.BORDER;
				} else {
					result = ConsumeDragBody(mousePos);
				}
			}
			return result;
		}
		/// <summary>
		/// Width follows the pointer's offset from the drag start. Example: start width 120 and
		/// start x 300 with the pointer now at 260 gives 80. At 230 the result would be 50, which
		/// is raised to MinWidth 70.
		/// </summary>
		private void ConsumeDragBorder(Vector2 mousePos) {
			if (DraggedColumnIndex >= 0) {
				float dragDelta = mousePos.x - startDragX;
				float width = rightBorderWidthOnStartDrag + dragDelta;
				width = Mathf.Max(columns[DraggedColumnIndex].MinWidth, width);
				columns[DraggedColumnIndex].SetWidth(width);
				needToResize = true;
			}
		}
		/// <summary>
		/// Stores the column under the pointer as the drop target and edge-scrolls the strip. It
		/// reports an x position for an insert marker, built from a column's transform position and
		/// half its width times the UI scale.
		/// </summary>
		private DragResult ConsumeDragBody(Vector2 mousePos) {
			DragResult result = new DragResult(HoverTarget.NONE, 0f);
			int indexUnderMouse = GetIndexUnderMouse(mousePos);
			if (indexUnderMouse >= 0)
			{
				selectedColumnIndex = indexUnderMouse;
				scrollOnBorder.OnMouseHover(mousePos);
				float x = 0;
				if (indexUnderMouse <= columns.Count - 1) {
					x = columns[indexUnderMouse].View.transform.position.x - columns[indexUnderMouse].Width * 0.5f * UnityHelpersShared.ui3Scale;
				} else if (indexUnderMouse >= columns.Count) {
					x = (columns[^1].View.transform.position.x) + columns[^1].Width * 0.5f * UnityHelpersShared.ui3Scale;
				}
				indexUnderMouse = Mathf.Clamp(indexUnderMouse, 0, columns.Count - 1);
				result.ColumnXPos = x;
				result.TargetElement = HoverTarget.DRAGAREA;
			}
			return result;
		}
		/// <summary>
		/// A finished border drag only queues a relayout. A body drop raises OnChangeHeaderPosition
		/// with the dragged index and the target, which can equal the column count, and logs a
		/// statistic. Returns false in every path.
		/// </summary>
		public bool ConsumeDrop(Vector2 mouse) {
			if (DraggedColumnIndex >= 0)
			{
				if (rightBorderDragged) {
					needToResize = true;
				} else {
					int index = selectedColumnIndex;
					if (index >= 0)
					{
						OnChangeHeaderPosition?.Invoke(DraggedColumnIndex, index);
					}
					Statistics.AddStat(StatActionType.SelectionSettingsColumnMoved, null);
				}
			}
			DraggedColumnIndex = -1;
			return false;
		}

		/// <summary>
		/// A pointer left of the first column's position maps to 0, and right of the last column's
		/// position maps to Count. Otherwise the column reporting a drag hit is found, and the
		/// index moves past it if the pointer is right of its position. Example: with three
		/// columns, a pointer over column 1 to the right of its position gives 2. -1 means no
		/// columns or no hit.
		/// </summary>
		private int GetIndexUnderMouse(Vector2 mousePos) {
			int index = -1;
			var mouse = UnityHelpersShared.AdoptUIToScreen(mousePos);
			if (columns.Count > 0) {
				if (columns[0].View.transform.position.x > mouse.x) {
					index = 0;
				} else if (columns[^1].View.transform.position.x < mouse.x) {
					index = columns.Count;
				} else {
					for (int i = 0; i < columns.Count; i++) {
						if (columns[i].IsConsumeMouseByDrag(mouse)) {
							index = i;
							break;
						}
					}
					if (index >= 0 && mouse.x > columns[index].View.transform.position.x) {
						index++;
					}
				}
			}
			return index;
		}

		/// <summary>
		/// Each spawn method takes an instance from ElementsPool under a fixed parent; they differ
		/// only in prefab and parent.
		/// </summary>
		public SelectionInspectorElementRowMainColumn SpawnMainColumn() {
			return ElementsPool.Spawn(pfMainRow, scrollRect.content);
		}
		public SelectionInspectorElementAddRowContainer SpawnAddColumn() {
			return ElementsPool.Spawn(pfRow, addScrollRect.content);
		}
		public SelectionInspectorElementBtnRemove SpawnRemoveBtn() {
			return ElementsPool.Spawn(pfRemoveBtn, removeColumnParent);
		}

		public void SetIsVisible(bool value)
		{
			IsActive = value;
		}

	}
}
