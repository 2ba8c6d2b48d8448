/*
 * Runs a markup mode only while one text markup is edited in a separate edit box. The constructor
 * opens the box with the shape's current text, and both of the box's callbacks end the mode
 * through OnFinish. On commit, the mode snapshots the shape's position, assigns the new text and,
 * if the shape reports change data, records one history entry with the old and new text. While it
 * is active, every toolbar override and most primary gestures answer true so nothing else reacts.
 * Pan and secondary drags answer false, and undo/redo, selection and paste are not offered.
 */
using aux;
using issue;
using markup;
using markup.create;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
	public class EditMarkupTextMode : IMarkupMode
	{
		private MarkupEditText guiEditText;
		public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.FALSE_PROP;
		public bool IsAttachmentOrPhotoTakeAvaliable => false;
		public bool IsPosition3DIssueMode => false;
		public bool IsPin2DMode => false;
		public bool IsAllowsOtherSheetMarkups => true;
		public bool IsAllowsPinChange => false;
		public bool IsAllowsHalftone => true;

		/// <summary>
		/// Never changed after initialisation, so every Override* query returns true and the
		/// toolbar's mode buttons are swallowed while text is being edited.
		/// </summary>
		private bool overrideModesClick = true;
		/// <summary>
		/// Also fixed at true and returned by the primary gesture handlers, so clicks, drags,
		/// hover, wheel and zoom are consumed here instead of reaching the markups.
		/// </summary>
		private bool gesturesConsumed = true;

		public event Action OnFinish;

		public EditMarkupTextMode(IContext context, MarkupEditText guiEditText, IEditableMarkup shape)
		{
			this.guiEditText = guiEditText;

			Action<string> OnEditEnd = (str) =>
			{
				// The snapshot is taken before the text is assigned, and the change data is read
				// only after the assignment, so the two bracket the text change.
				shape.SavePositionData();

				string beforeText = shape.text;
				shape.text = str;

				var posChangeData = shape.GetChangePositionData();

				// When the change data is null no history entry is written, but the new text stays
				// assigned to the shape.
				if (posChangeData != null)
					MarkupHelper.SaveMarkupTextHistory(context, shape, posChangeData, beforeText, str);

				// Reached on every commit, whether or not history was saved, so the owner always
				// learns that editing ended.
				CallFinish();
			};

			// The second callback covers the box ending without a commit; it finishes the mode
			// without touching the shape or the history.
			guiEditText.Show(shape.text, OnEditEnd, () => CallFinish());
		}

		private void CallFinish()
		{
			OnFinish?.Invoke();
		}

		public void Activate()
		{
		}

		public void Close()
		{
			// Closing the mode also dismisses the edit box that the constructor opened.
			guiEditText.ForceClose();
		}

		public bool OverrideArrowModeClicked() => overrideModesClick;
		public bool OverrideDeafultModeClicked() => overrideModesClick;
		public bool OverrideCancelAllClicked() => overrideModesClick;
		public bool OverrideFinishAllClicked() => overrideModesClick;
		public bool OverridePinModeClicked() => overrideModesClick;
		public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info) => overrideModesClick;
		public bool OverrideTakeSceneScreenshotClicked() => overrideModesClick;
		public bool OverrideTextModeClicked() => overrideModesClick;
		public bool OverrideLineModeClicked() => overrideModesClick;
		public bool OverrideCalloutModeClicked() => overrideModesClick;
		public bool OverrideRectModeClicked() => overrideModesClick;
		public bool OverridePenModeClicked() => overrideModesClick;
		public bool OverridePolygonModeClicked() => overrideModesClick;
		public bool OverridePolylineModeClicked() => overrideModesClick;
		public bool OverrideCropModeClicked() => overrideModesClick;
		public bool OverrideEllipseModeClicked() => overrideModesClick;
		public bool BlockMouseDown(Vector2 mouse) => gesturesConsumed;
		bool IGestureHandler2.RightClick(Vector2 mouse) => gesturesConsumed;
		void IGestureHandler2.PressUpPrimary() { }

		public bool Click(Vector2 mouse) => gesturesConsumed;
		public bool DoubleClick(Vector2 mouse) => gesturesConsumed;

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;

		public void FinishDrag(bool canceled)
		{
		}

		public bool Hover(Vector2 mouse) => gesturesConsumed;
		public bool PressPrimary(Vector2 mouse) => gesturesConsumed;
		public bool ZoomGesture(Vector2 center, float value) => gesturesConsumed;
		public bool Wheel(Vector2 center, float value) => gesturesConsumed;

		bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => false;
		void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
		void IGestureHandler2.FinishPan() { }

		bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return false; }
		void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
		void IGestureHandler2.FinishDragSecondary(bool canceled) { }

		public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
		{
		}

		public void HandleIssuePositionChangedViaHistory(DataWithChange<UnityEngine.Vector3>? issuePosition3D) { }

		public void Tick()
		{
		}

		public void HandlePhotoMode(bool v) { }

		public IEnumerable<IEditableMarkup> GetSelectedMarkups()
		{
			// Null rather than an empty sequence, so callers have to check before enumerating.
			return null;
		}

		public List<IEditableMarkup> PasteMarkups()
		{
			return null;
		}

		public bool IgnoresProgressScreenStateChange() => false;
	}
}
