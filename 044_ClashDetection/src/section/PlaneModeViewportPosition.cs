/*
 * Lets the user position a sheet viewport against a section plane. The mode is built either from
 * an existing viewport or from a cut plane, from which Activate estimates a new viewport. Activate
 * also creates the sheet body and its outline when they are missing, then puts the plane model
 * into sheet reposition mode. Done shifts the viewport crop box by the sheet offset, creates a
 * SceneBinding for sheet and viewport, and keeps the sheet. Any other exit clears the sheet in
 * Close.
 */
using aux;
using vim;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;

namespace section
{
	/// <summary>
	/// Bundle of the sheet, its size and a port rectangle, fixed at construction by private
	/// setters.
	/// </summary>
	public struct SheetEditInput
	{
		public Sheet sheetDoc { get; private set; }
		public Vector2 size { get; private set; }
		public Rect portUV { get; private set; }

		public SheetEditInput(Sheet sheetDocument, Vector2 sheetSize, Rect portsUV)
		{
			sheetDoc = sheetDocument;
			size = sheetSize;
			portUV = portsUV;
		}
	}

	public class PlaneModeViewportPosition : IMode
	{
		public bool IsVisible { get { return true; } }
		
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => false;

		public event System.Action<SheetEditInput, SViewPort, EntityID> OnDone = (a,b,c) => { };
		public event System.Action<SheetEditInput> OnCancel = _ => { }; 

		private EventedProperty<RectOffsetStruct> cameraConnection;
		public IGetEventedProperty<RectOffsetStruct> CameraConnection => cameraConnection;
		
		protected SectionCutContext context { get; private set; }
		protected SectionPlaneModel plane { get; private set; }
		protected IPlaneUIViewportPosition view { get; private set; }
		private SViewPort viewport;

		/// <summary>
		/// Stays true unless Done fires, so Close removes the sheet after cancel or any other exit.
		/// </summary>
		private bool clearSheetOnExit = true;
		private Vector2 sheetSizeLessOne;
		private SheetEditInput input;
		private Sheet sheetDoc;
		private AllTrueProps doneActive;
		private Plane cutPlane;

		public PlaneModeViewportPosition(SectionCutContext context, SheetEditInput input, SViewPort viewportData)
		{
			viewport = viewportData;
			Init(context, input);
		}

		public PlaneModeViewportPosition(SectionCutContext context, SheetEditInput input, Plane cutPlane)
		{
			this.cutPlane = cutPlane;
			Init(context, input);
		}

		private void Init(SectionCutContext context, SheetEditInput input)
		{
			this.context = context;
			plane = context.plane;
			view = context.view;
			this.input = input;
			sheetDoc = input.sheetDoc;
			Subscribe();

			cameraConnection = new EventedProperty<RectOffsetStruct>();
			cameraConnection.Value = new RectOffsetStruct(0, 0, 48, 33);
		}

		public void Activate()
		{
			var measure = Mathf.Max(input.size.x, input.size.y);
			// Scales the size so its larger side is 1; for example, 420 by 297 becomes about 1 by
			// 0.707.
			sheetSizeLessOne = input.size / measure;

			if (sheetDoc.sheet == null)
			{
				var ssheet = SSheet.Create(sheetDoc.Name(), sheetDoc.UUID);
				sheetDoc.UpdateSSheet(ssheet, SheetBodyChange.ChangeType.Viewport);
			}

			// The default outline spans from the origin to the normalized size and is used only
			// when the sheet has none.
			if (sheetDoc.sheet.outline == null)
			{
				sheetDoc.sheet.outline = new BoundingBox2
				{
					minPt = Vector2.zero.ToVimVector2d(),
					maxPt = sheetSizeLessOne.ToVimVector2d(),
				};
			}

			var sheetOutlineBox = sheetDoc.sheet.outline;

			Rect sheetOutlineRect = new Rect(
				sheetOutlineBox.minPt.ToVector2(),
				sheetOutlineBox.maxPt.ToVector2() - sheetOutlineBox.minPt.ToVector2());

			
			// With no viewport, one is estimated from the sheet, port rectangle, outline and cut
			// plane. An existing viewport instead sets the section plane from its extended plane
			// and position.
			if (viewport == null)
			{
				viewport = SheetsHelper.EstimateSheetPortFromCurentView(sheetDoc, input.portUV, sheetOutlineRect, cutPlane);
			}
			else 
			{
				SheetsHelper.GetSheetPlaneExtended(sheetDoc, viewport, out var extendedPlane, out var extendedPosition);
				plane.SetSectionPlane(extendedPlane, extendedPosition);
			}

			plane.SetSheetWithReposition(sheetDoc, viewport, true);
			plane.ToggleInteractable(true);

			view.Show();
		}

		public void Close() 
		{
			Unsubscribe();
			plane.DisableSheetRepositionMode();
			plane.ToggleInteractable(false);

			if (clearSheetOnExit)
				plane.ClearSheet();
		}

		private void Subscribe()
		{
			Unsubscribe();
			// Done is enabled only while both a plane cut and a sheet exist.
			doneActive = new AllTrueProps(SceneBuilder.IsPlaneCutPresentProp, plane.IsSheetExists);
			doneActive.SetHandlerAndCall(HandleDoneActiveChange);
			view.done.onClick.AddListener(HandleDone);
			view.cancel.onClick.AddListener(HandleCancel);
		}

		private void HandleDoneActiveChange(bool active)
		{
			view.done.interactable = active;
		}

		private void Unsubscribe()
		{
			// doneActive is null before the first Subscribe, which calls Unsubscribe before
			// creating it.
			if (doneActive != null)
			{
				doneActive.OnChanged -= HandleDoneActiveChange;
				doneActive.UnsubscribeAndClear();
				doneActive = null;
			}

			view.done.onClick.RemoveListener(HandleDone);
			view.cancel.onClick.RemoveListener(HandleCancel);
		}

		private void HandleDone()
		{
			var offset = plane.GetSheetOriginOffset();

			// The crop box origin is taken into sheet space, shifted in 2D by the reposition
			// offset, then mapped back with the inverse transform.
			var cropBoxOrig = sheetDoc.transform.TransformPoint(viewport.cropBox.transform.Orig);
			cropBoxOrig = (cropBoxOrig.toUnity2() + offset).ToVimVector3d();
			viewport.cropBox.transform.Orig = sheetDoc.transform.TransformPointInv(cropBoxOrig);

			var handle = new SceneBinding(sheetDoc, viewport);
			var sheetHandle = handle.SceneEntityID;

			// Set before OnDone, so a Close triggered by a listener keeps the sheet.
			clearSheetOnExit = false;

			OnDone(input, viewport, sheetHandle);
		}
		
		private void HandleCancel()
		{
			OnCancel(input);
		}
		public void HandleClippingModeChanged()
		{
			
		}

		public void ClearCut() => plane.Clear();
	}
}
