/*
 * Turns a left-button drag on the stamps list into drag-and-drop events for stamps. DragStart
 * records the category and stamp under the pointer. Drag treats mostly horizontal movement past a
 * threshold as a pick-up, raises OnDragStampGesturePerformed and from then on streams positions
 * through OnDragStampUpdate. FinishDrag raises the drop event and resets the state. The two flags
 * mark the candidate phase and the carried phase. Whether a point lies over the list is decided by
 * the blocker's BlockMouseDown.
 */
using System;
using aux;
using UnityEngine;

namespace ui6 {
	// Что происходит при перетаскивании печати из списка.
	// Поскольку гестюр мы разделили на два уровня, этот класс занимается именно обработкой гестюра, не имея 
	// зависимостей от модели и UI. Он полностью раскладывает гестюр на колбеки и кладёт их вызовы на структуру,
	// занимающуюся обработкой модели и UI.
	public class StampDragSelectorGestureHandler: EmptyGestureHandler2 {

		private readonly GUIGesturesHandler5 stampsListBlocker;

		public event Action<StampCategoryPresenterGeneral, StampTypePresenterGeneral> OnDragStampGesturePerformed;
		public event Action<Vector2, StampCategoryPresenterGeneral, StampTypePresenterGeneral> OnDropStampGesturePerformed;
		public event Action<Vector2> OnDragStampUpdate;
		public event Action OnDragStampCancel;
		public event Action<Vector2> OnTryClickOnEmptySpace;
		

		private bool selectStampGestureIsPossible;
		private bool dropGestureIsPossible;

		/// <summary>
		/// True both while a stamp is only a candidate and after it has been picked up.
		/// </summary>
		public bool IsStampCurrentlyDragged => selectStampGestureIsPossible || dropGestureIsPossible;
		private Vector2 dragStartPos;
		private StampCategoryPresenterGeneral categoryOnStartGesture;
		private StampTypePresenterGeneral stampOnStartGesture;
		
		private readonly System.Collections.Generic.IReadOnlyList<StampCategoryPresenterGeneral> categories;
		
		public StampDragSelectorGestureHandler( GUIGesturesHandler5 stampsListBlocker, System.Collections.Generic.IReadOnlyList<StampCategoryPresenterGeneral> categories )
		{
			this.stampsListBlocker = stampsListBlocker;
			this.categories = categories;
		}

		public override void Drag( Vector2 mouseFrom, Vector2 delta )
		{
			// Holding the right or middle button at any point in the drag cancels it, even after
			// pick-up.
			if ( Input.GetMouseButton( (int)MouseButton.Right )
				 || Input.GetMouseButton( (int)MouseButton.Center ) )
			{
				OnDragStampCancel?.Invoke();
				ResetGesture();
				return;
			}

			Vector2 mousePos = UnityHelpersShared.UiMousePosition;
			// The update is sent before the threshold checks. After pick-up the select flag is
			// false, so Drag returns right after sending it.
			if ( dropGestureIsPossible ) {
				OnDragStampUpdate?.Invoke( mousePos );
			}
			if ( selectStampGestureIsPossible == false || stampOnStartGesture == null || categoryOnStartGesture == null ) {
				return;
			}
				
			// From (100,100) to (125,110) the diff is (25,10), which picks the stamp up. To
			// (110,115) the diff is (10,15): the vertical movement wins and the candidate is
			// dropped for the rest of the drag.
			Vector2 diff = new Vector2( Mathf.Abs( dragStartPos.x - mousePos.x ), Mathf.Abs( dragStartPos.y - mousePos.y ) );
			if ( diff.y > diff.x || diff.y > 30) {
				selectStampGestureIsPossible = false;
				return;
			}
			if ( diff.x > 20 ) {
				OnDragStampGesturePerformed?.Invoke( categoryOnStartGesture, stampOnStartGesture );
				selectStampGestureIsPossible = false;
				dropGestureIsPossible = true;
			}
		}

		public override bool DragStart( Vector2 mouseFrom, Vector2 delta ) {
			//если таскаем что-то, отличное от левой кнопки, соглашаемся проигнорить этот гестюр
			if ( Input.GetMouseButton( (int)MouseButton.Left ) == false )
				return false;

			// Over the list, the drag is claimed even when no stamp lies under the pointer; in
			// that case both starts are null and no candidate begins.
			if ( IsMouseOverStampsList( mouseFrom ) ) {
				var isOver = FindStampUnderMouse( mouseFrom );
				categoryOnStartGesture = isOver.Item1;
				stampOnStartGesture = isOver.Item2;
				if ( stampOnStartGesture != null ) {
					selectStampGestureIsPossible = true;
					dragStartPos = mouseFrom;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Categories are searched in order, then their stamps; the first hit wins, and (null,
		/// null) means nothing was hit.
		/// </summary>
		private (StampCategoryPresenterGeneral, StampTypePresenterGeneral) FindStampUnderMouse( Vector2 mousePos ) {
			foreach ( var cat in categories ) {
				foreach ( var type in cat.stampPresenters ) {
					if ( type.IsUnderMouse(mousePos) ) {
						return (cat, type);
					}
				}
			}
			return (null, null);
		}

		public override void FinishDrag( bool canceled ) {
			if ( dropGestureIsPossible ) {
				// The drop uses the current UI mouse position and is raised only after a pick-up.
				OnDropStampGesturePerformed?.Invoke( UnityHelpersShared.UiMousePosition, categoryOnStartGesture, stampOnStartGesture );
			}
			//всегда сбрасываем состояние при окончании драга
			ResetGesture();
		}


		/// <summary>
		/// Every mouse-down resets the state first. A press over the list is consumed, and one that
		/// misses every stamp also raises OnTryClickOnEmptySpace.
		/// </summary>
		public override bool BlockMouseDown( Vector2 mouse ) {
			ResetGesture();
			if ( IsMouseOverStampsList( mouse ) ) {
				if ( FindStampUnderMouse( mouse ).Item2 == null ) {
					//кликнули в пустое место
					OnTryClickOnEmptySpace?.Invoke( mouse );
				}
				return true;
			}

			return false;
		}

		public void ResetGesture()
		{
			selectStampGestureIsPossible = false;
			dropGestureIsPossible = false;
			categoryOnStartGesture = null;
			stampOnStartGesture = null;
		}

		private bool IsMouseOverStampsList( Vector2 pos ) {
			return stampsListBlocker.BlockMouseDown( pos );
		}
	}
}
