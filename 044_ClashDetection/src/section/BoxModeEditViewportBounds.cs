/*
 * Lets the user set the upper and lower bounds of a sheet viewport with a section box whose faces
 * move one at a time. The constructor computes the sheet center once, sets the box mode and
 * subscribes. Activate builds the box over the sheet from the viewport's finite bounds, flies the
 * camera there and switches to two individual planes. Every finished box update rewrites the
 * localized bound labels, and done reports both bounds measured at the sheet center. Close
 * restores normal move mode, makes the box non-interactable, then clears the scene sheet and the
 * box.
 */
using aux;
using ralveto;
using UnityEngine;
using UnityEngine.UI;

namespace section
{
	public class BoxModeEditViewportBounds : IMode
	{
		private SheetEditInput inputData;
		private vim.SViewPort viewport;
		private SectionBoxModel box;
		private ISectionBoxUIEditViewportBounds view;
		private EventedProperty<RectOffsetStruct> cameraConnection;
		private Vector3 sheetCenter;

		public IGetEventedProperty<RectOffsetStruct> CameraConnection => cameraConnection;
		public bool IsVisible => true;
		public bool AllowsSheetApartFromPlaneCut => true;
		public bool IsClearSectionVisible => false;

		public event System.Action OnCancel = () => { };
		public event System.Action<float, float> OnDone = (_, _) => { };

		public BoxModeEditViewportBounds(SectionCutContext context, SheetEditInput inputData, vim.SViewPort viewport)
		{
			this.inputData = inputData;
			this.viewport = viewport;
			this.box = context.box;
			this.view = context.view;
			this.sheetCenter = SheetsHelper.GetSheetCenter(inputData.sheetDoc, viewport);
			box.SetMode(SectionBoxModel.Mode.MOVE_ONE_FACE);

			view.Show();
			Subscribe();

			cameraConnection = new EventedProperty<RectOffsetStruct>();
			cameraConnection.Value = new RectOffsetStruct(0, 0, 48, 33);
		}

		public void Activate()
		{
			// Bounds come back as doubles and are narrowed to float for the box.
			SheetsHelper.CalculateFiniteViewportBounds(inputData.sheetDoc, viewport, out double upper, out double lower);
			box.CreateBoxOverSheetAndFlyCamera(inputData.sheetDoc, viewport, (float)upper, (float)lower);
			box.ToggleInteractable(true);
			box.Activate2IndividualPlanesMode(sheetCenter);
		}

		public void Close()
		{
			Unsubscribe();
			box.ActivateNormalMoveMode(true);
			box.ToggleInteractable(false);
			
			Singleton<SceneSheet>.Instance.Clear();
			
			box.Clear();
		}

		public void HandleClippingModeChanged()
		{

		}

		private void Subscribe()
		{
			// Removing first keeps a repeated Subscribe from adding the same handlers twice.
			Unsubscribe();
			box.OnFinishUpdate += Box_OnFinishUpdate;
			view.cancel.onClick.AddListener(HandleCancel);
			view.done.onClick.AddListener(HandleDone);
		}

		private void Unsubscribe()
		{
			box.OnFinishUpdate -= Box_OnFinishUpdate;
			view.cancel.onClick.RemoveListener(HandleCancel);
			view.done.onClick.RemoveListener(HandleDone);
		}

		private void HandleCancel() => OnCancel();

		private void Box_OnFinishUpdate()
		{
			var upper = UnitsConverter.FormatLengthToString(box.GetUpperBound(sheetCenter));
			view.boundsUpperText.text = string.Format(aux.UserText.GetLocalizedString("SheetUpperBound"), upper);
			var lower = UnitsConverter.FormatLengthToString(box.GetLowerBound(sheetCenter));
			view.boundsLowerText.text = string.Format(aux.UserText.GetLocalizedString("SheetLowerBound"), lower);
		}

		private void HandleDone()
		{
			// The reported bounds use the same sheetCenter and getters as the labels in
			// Box_OnFinishUpdate, so both measure the box the same way.
			var upper = box.GetUpperBound(sheetCenter);
			var lower = box.GetLowerBound(sheetCenter);
			OnDone(upper, lower);
		}

		public void ClearCut() => box.Clear();
	}
}
