using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using vim;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;

namespace GarveNia
{
    public static class SViewPortExtensions
    {
		private const double SectCorrection = 0.06932419423556431;

		public static void SetSheetLinks(this SViewPort sViewPort, View view, Transform cbTransformInverse, Transform viewportRotationTransformInverse)
        {
			// A view without view transforms gets an empty region list, so every point later uses
			// the crop box transform alone.
			var regions = view.HasViewTransforms() ?
				view.GetModelToProjectionTransforms().Select(item => TransformWithBoundary.Create(item, viewportRotationTransformInverse)).ToArray()
				: Array.Empty<TransformWithBoundary>();

			XYZ viewDirection = null;
			var cropShapeManager = view.GetCropRegionShapeManager();
			// A horizontal split uses the view's right direction and a vertical split uses its up
			// direction. An unsplit view keeps null, and that value is only read when there is
			// more than one region.
			if (cropShapeManager.IsSplitHorizontally)
				viewDirection = view.RightDirection;
			else if (cropShapeManager.IsSplitVertically)
				viewDirection = view.UpDirection;

			SetSheetLinks(sViewPort, view, cbTransformInverse, regions, viewDirection);
			SetLevelSheetLinks(sViewPort, view, cbTransformInverse, regions, viewDirection);
        }

		private static void SetSheetLinks(this SViewPort sViewPort, View view, Transform cbTransformInverse, IReadOnlyList<TransformWithBoundary> regions, XYZ splitDirection)
		{
			//Get viewers
			var viewerCollector = new FilteredElementCollector(view.Document, view.Id);
			viewerCollector.OfCategory(BuiltInCategory.OST_Viewers);

			// Connect to elevation markers
			FilteredElementCollector elevationMarkerCollector = new FilteredElementCollector(view.Document, view.Id)
				.OfClass(typeof(ElevationMarker));

			var sectionIds = view.GetReferenceSections();
			var calloutIds = view.GetReferenceCallouts();
			var elevationIds = view.GetReferenceElevations();

			// The inverse crop box transform is scaled down by the view scale. For example, at
			// scale 100 a model length of 100 becomes 1 on the sheet. A scale of 0 is treated as
			// 100.
			var cropBoxTransformInverseScaled = cbTransformInverse.ScaleBasisAndOrigin(1f/GetScale(view));

			foreach (Element viewer in viewerCollector)
			{
				try
				{
					BoundingBoxXYZ bboxViewer = viewer.get_BoundingBox(view);
					ElementId referencedViewElementId = viewer.get_Parameter(BuiltInParameter.OPENING_HREF)?.AsElementId();
					bool isReferenceViewer = viewer.get_Parameter(BuiltInParameter.VIEWER_AS_REFERENCE)?.AsInteger() == 1;
					// A viewer without a box in this view, without a target, or pointing back at
					// this same view produces no link.
					if (bboxViewer == null || referencedViewElementId == null || referencedViewElementId == view.Id)
						continue;

					View referencedView = (View)view.Document.GetElement(referencedViewElementId);
					if (referencedView == null)
						continue;

					string sheetNumber = viewer.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER)?.AsString();
					string detailNumber = viewer.get_Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER)?.AsString();
					// Viewers whose sheet or detail number is null, "---" or "-" produce no link.
					if (sheetNumber == null || sheetNumber == "---" || detailNumber == null || detailNumber == "-")
						continue;

					var referencedViewDirInPaperSpace = cbTransformInverse.OfVector(referencedView.ViewDirection);
					var hostingElevationMarker = (ElevationMarker)elevationMarkerCollector.FirstOrDefault(elem =>
					{
						ElevationMarker elevationMarker = (ElevationMarker)elem;
						for (int i = 0; i < elevationMarker.MaximumViewCount; ++i)
						{
							if (elevationMarker.GetViewId(i) == referencedViewElementId)
								return true;
						}

						return false;
					});

					List<Line2> lines;
					vim.SheetLink.SymbolType symbol;

					var context = new LinkSymbolContext
					{
						View = view,
						ViewDirection = view.ViewDirection,
						SplitDirection = splitDirection,
						Regions = regions,
						ReferencedView = referencedView,
						ReferencedViewDirInPaperSpace = referencedViewDirInPaperSpace,
						CropBoxTransformInverseScaled = cropBoxTransformInverseScaled,
						BboxViewer = bboxViewer,
						HostingElevationMarker = hostingElevationMarker,
						Viewer = viewer,
					};

					if (isReferenceViewer)
					{
						if (elevationIds.Contains(viewer.Id))
						{
							symbol = vim.SheetLink.SymbolType.Elevation;
							GetReferenceElevationSymbolPositions(context, out lines);
						}
						else if (sectionIds.Contains(viewer.Id))
						{
							symbol = vim.SheetLink.SymbolType.Section;
							GetReferenceSectionSymbolPositions(context, out lines);
						}
						else if (calloutIds.Contains(viewer.Id))
						{
							symbol = vim.SheetLink.SymbolType.Callout;
							GetReferenceCalloutSymbolPositions(context, out lines);
						}
						else
							throw new InvalidOperationException("Unknown reference viewer");
					}
					else if (hostingElevationMarker != null)
					{
						symbol = vim.SheetLink.SymbolType.Elevation;
						GetElevationSymbolPositions(context, out lines);
					}
					else if (Math.Abs(referencedViewDirInPaperSpace.Z) < 0.01)
					{
						symbol = vim.SheetLink.SymbolType.Section;
						GetSectionSymbolPositions(context, out lines);
					}
					else
					{
						symbol = vim.SheetLink.SymbolType.Callout;
						GetCalloutSymbolPositions(context, out lines);
					}

					sViewPort.links.Add(new vim.SheetLink
					{
						sheetNumber = sheetNumber,
						detailNumber = detailNumber,
						discipline = view.HasViewDiscipline() ? CommonUtils.ToEvvirelSheetDiscipline(view.Discipline) : vim.SSheet.SheetDiscipline.Architecture,
						lines = lines,
						symbol = symbol
					});
				}
				catch (Exception e)
				{
					// A failure on one viewer is logged and skipped, and the remaining viewers are
					// still processed.
					amazon.lib.Log.Write($"Skip hyperlink due to exception: {e}");
				}
			}
		}

		private static void SetLevelSheetLinks(this SViewPort sViewPort, View view, Transform cbTransformInverse, IReadOnlyList<TransformWithBoundary> regions, XYZ splitDirection)
		{
			FilteredElementCollector levelCollector = new FilteredElementCollector(view.Document, view.Id)
				.OfCategory(BuiltInCategory.OST_Levels);

			var cropBoxTransformInverseScaled = cbTransformInverse.ScaleBasisAndOrigin(1f / GetScale(view));

			var context = new LinkSymbolContext
			{
				View = view,
				ViewDirection = view.ViewDirection,
				SplitDirection = splitDirection,
				Regions = regions,
				CropBoxTransformInverseScaled = cropBoxTransformInverseScaled,
			};

			foreach (var item in levelCollector)
			{
				Level level = (Level)item;
				bool isEndVisibleInView = false;
				bool isStartVisibleInView = false;
				try
				{
					// Bubble visibility is only asked for when the level can be visible in the
					// view. If the query throws, both flags stay false and the level is skipped.
					if (level.CanBeVisibleInView(view))
					{
						isEndVisibleInView = level.IsBubbleVisibleInView(DatumEnds.End0, view);
						isStartVisibleInView = level.IsBubbleVisibleInView(DatumEnds.End1, view);
					}
				}
				catch (Exception ex)
				{
					amazon.lib.Log.Write("Exception at View {0} on get level bubble visibility : '{1}'", view.Name, ex.ToString());
				}

				if (!isEndVisibleInView && !isStartVisibleInView)
				{
					continue;
				}

				// Only a primary floor plan generated from this level qualifies. Dependent views
				// and other plan types are ignored, and the first match is used.
				var levelPlan = new FilteredElementCollector(view.Document)
					.OfClass(typeof(ViewPlan))
					.Select(elem => new { elem = elem, viewplan = elem as ViewPlan })
					.Where(a => a.viewplan.GetPrimaryViewId() == ElementId.InvalidElementId && a.viewplan.GenLevel != null
						&& a.viewplan.GenLevel.Id == level.Id && a.viewplan.ViewType == ViewType.FloorPlan)
					.Select(a => a.viewplan)
					.FirstOrDefault();

				if (levelPlan == null)
				{
					continue;
				}

				Parameter sheetNumberParameter = levelPlan.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER);
				Parameter detailNumberParameter = levelPlan.get_Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER);
				var bboxLevel = level.get_BoundingBox(view);
				XYZ rightDirection = view.RightDirection;
				// The sign of the right direction picks which box corner is the start, so the
				// start is taken from the opposite corner when the view faces the other way. Both
				// points lie at the level's project elevation.
				XYZ viewportStart = new XYZ(rightDirection.X < 0 ? bboxLevel.Max.X : bboxLevel.Min.X, rightDirection.Y < 0 ? bboxLevel.Max.Y : bboxLevel.Min.Y, level.ProjectElevation);
				XYZ viewportEnd = new XYZ(rightDirection.X < 0 ? bboxLevel.Min.X : bboxLevel.Max.X, rightDirection.Y < 0 ? bboxLevel.Min.Y : bboxLevel.Max.Y, level.ProjectElevation);

				List<Line2> lines = new List<Line2>();
				if (isEndVisibleInView)
				{
					XYZ ptStart = TransformPointByModelToView(context, viewportStart);
					Vector2 start = new Vector2 { x = (float)ptStart.X, y = (float)ptStart.Y };
					// Each visible bubble becomes a segment one unit long pointing up on the sheet
					// from the bubble point.
					lines.Add(new Line2
					{
						end0 = start,
						end1 = new Vector2 { x = start.x, y = start.y + 1 }
					});
				}
				if (isStartVisibleInView)
				{
					XYZ ptEnd = TransformPointByModelToView(context, viewportEnd);
					Vector2 end = new Vector2 { x = (float)ptEnd.X, y = (float)ptEnd.Y };
					lines.Add(new Line2
					{
						end0 = end,
						end1 = new Vector2 { x = end.x, y = end.y + 1 }
					});
				}
				sViewPort.links.Add(new SheetLink
				{
					sheetNumber = sheetNumberParameter?.AsString() ?? String.Empty,
					detailNumber = detailNumberParameter?.AsString() ?? String.Empty,
					lines = lines,
					symbol = SheetLink.SymbolType.Level,
					discipline = view.HasViewDiscipline() ? CommonUtils.ToEvvirelSheetDiscipline(view.Discipline) : vim.SSheet.SheetDiscipline.Architecture
				});
			}
		}

		public static void SetViewSectionSpecificData(this SViewPort sViewPort, ViewSection viewSection)
		{
			// The far clip offset is taken from the crop box minimum Z, in crop box coordinates.
			sViewPort.farClipping = new FarClipping { Enabled = viewSection.CropBox.Enabled, Offset = viewSection.CropBox.Min.Z };
		}

		public static void SetViewPlanSpecificData(this SViewPort sViewPort, ViewPlan viewPlan, ref double? elevationOffset)
		{
			PlanViewRange range = viewPlan.GetViewRange();
			if (range == null)
			{
				return;
			}

			double cutPlaneOffset = range.GetOffset(PlanViewPlane.CutPlane);

			double currentLevelElevation = elevationOffset ?? 0d;
			LevelData CreateLevelData(PlanViewPlane planViewPlane)
			{
				LevelData data = new LevelData();

				// Offsets are stored relative to the cut plane, plus the difference between the
				// plane's level and the current level. For example, a top offset of 10 with a cut
				// offset of 4 gives 6. If the plane's level sits 3 above the current level, the
				// result is 9.
				data.CutOffset = range.GetOffset(planViewPlane) - cutPlaneOffset;

				ElementId levelId = range.GetLevelId(planViewPlane);
				// A level id that is not positive is stored as unlimited with id "-1".
				if (levelId.IntegerValue > 0)
				{
					data.isUnlimited = false;
					data.Id = levelId.IntegerValue.ToString();
					if (viewPlan.Document.GetElement(levelId) is Level level)
					{
						data.Name = level.Name;
						// This uses the elevation value read before the update below, because
						// currentLevelElevation was captured before elevationOffset changes.
						data.CutOffset += level.ProjectElevation - currentLevelElevation;
					}
					else
					{
						data.Name = String.Empty;
					}
				}
				else
				{
					data.isUnlimited = true;
					data.Id = "-1";
				}

				return data;
			}

			CutLevelData CreateCutLevelData(PlanViewPlane planViewPlane)
			{
				CutLevelData data = new CutLevelData
				{
					Name = viewPlan.Name,
					Id = viewPlan.Id.IntegerValue.ToString()
				};

				ElementId levelId = range.GetLevelId(planViewPlane);
				if (levelId.IntegerValue > 0)
				{
					data.Id = levelId.IntegerValue.ToString();
					if (viewPlan.Document.GetElement(levelId) is Level level)
					{
						data.Name = level.Name;
					}
				}
				else
				{
					data.Id = "-1";
				}

				return data;
			}

			// The caller's offset grows by this view's cut plane offset, and a missing value
			// counts as 0.
			elevationOffset = (elevationOffset ?? 0d) + cutPlaneOffset;
			sViewPort.viewRange = new ViewRange
			{
				LevelTop = CreateLevelData(PlanViewPlane.TopClipPlane),
				LevelBottom = CreateLevelData(PlanViewPlane.BottomClipPlane),
				LevelCut = CreateCutLevelData(PlanViewPlane.CutPlane)
			};
		}

		public static void SetCropBox(this SViewPort sViewPort, vim.Vector3d minPt, vim.Vector3d maxPt, vim.Transform_d transform)
		{
			sViewPort.cropBox = new vim.BoundingBoxXYZ
			{
				minPt = minPt,
				maxPt = maxPt,
				transform = transform,
			};
		}

		public static void SetViewportBox(this SViewPort sViewPort, View view, Viewport viewport)
		{
			sViewPort.cropBoxScale = (float)GetScale(view);
			sViewPort.boxMin = CommonUtils.ToSVector3(viewport.GetBoxOutline().MinimumPoint);
			sViewPort.boxMax = CommonUtils.ToSVector3(viewport.GetBoxOutline().MaximumPoint);
		}

		public static vim.Vector3d ToVector3d(this UV uv)
		{
			// U maps to X and V maps to Z, with Y always 0.
			return new vim.Vector3d(uv.U, 0, uv.V);
		}

		#region Get Symbol positions
		private class LinkSymbolContext
		{
			public View View { get; set; }
			public XYZ ViewDirection { get; set; }
			public XYZ SplitDirection { get; set; }
			public IReadOnlyList<TransformWithBoundary> Regions { get; set; }
			public View ReferencedView { get; set; }
			public XYZ ReferencedViewDirInPaperSpace { get; set; }
			public Transform CropBoxTransformInverseScaled { get; set; }
			public Element Viewer { get; set; }
			public BoundingBoxXYZ BboxViewer { get; set; }
			public ElevationMarker HostingElevationMarker { get; set; }
		}

		public class TransformWithBoundary
		{
			/// <summary>
			/// Transformation from project (model) to the SHEET view, which combines the
			/// separate transformation from model to the DETAIL ("view") view on the sheet
			/// and from the DETAIL view to the SHEET view.
			/// </summary>
			public Transform ModelToSheetViewTransform { get; private set; }
			public CurveLoop Boundary { get; private set; }

			public static TransformWithBoundary Create(Autodesk.Revit.DB.TransformWithBoundary trb, Transform viewportRotationTransformInverse)
			{
				return new TransformWithBoundary
				{
					ModelToSheetViewTransform = viewportRotationTransformInverse * trb.GetModelToProjectionTransform(),
					Boundary = trb.GetBoundary()
				};
			}
		}

		/// <summary>
		/// Returns the line of a reference elevation marker, from the viewer to the hosting elevation marker.
		/// </summary>
		/// <param name="context">The link symbol context.</param>
		/// <param name="lines">The list of lines representing the symbol. The list will always contain exactly one line</param>
		private static void GetReferenceElevationSymbolPositions(
			in LinkSymbolContext context,
			out List<Line2> lines)
		{
			// calculate the boxes center point and transform to the view.
			XYZ b0 = context.BboxViewer.Max.Add(context.BboxViewer.Min) * 0.5;
			XYZ p0 = TransformPointByModelToView(context, b0);

			// calculate the elevation markers box center point and transform to the view.
			BoundingBoxXYZ bbox = context.HostingElevationMarker.get_BoundingBox(context.View);

			// This copies the reference, not the object, so both calls use the same context.
			var newContext = context;
			XYZ b1 = bbox.Max.Add(bbox.Min) * 0.5;
			XYZ p1 = TransformPointByModelToView(newContext, b1);

			lines = new List<Line2>
			{
				CreateLine(p0, p1),
			};
		}

		/// <summary>
		/// Returns the frame points of the crop region of a reference section or reference callout.
		/// (A section/callout region has its own crop box, which is not to be confused with the crop box of a viewport.)
		/// </summary>
		/// <param name="context">The link symbol context.</param>
		/// <param name="lines">The list of linesegments.</param>
		private static void GetReferenceSectionSymbolPositions(
			in LinkSymbolContext context,
			out List<Line2> lines)
		{
			IList<CurveLoop> p2 = View.GetCropRegionShapeManagerForReferenceCallout(context.View.Document, context.Viewer.Id).GetCropShape();
			lines = new List<Line2>();
			foreach (var cropRegionShape in p2)
			{
				foreach (Curve curve in cropRegionShape)
				{
					XYZ pStart = curve.GetEndPoint(0);
					XYZ pEnd = curve.GetEndPoint(1);
					XYZ viewPtStart = TransformPointByModelToView(context, pStart);
					XYZ viewPtEnd = TransformPointByModelToView(context, pEnd);
					// Segments that collapse to a single point on the sheet are dropped.
					if (Math.Abs(viewPtStart.X - viewPtEnd.X) < 1e-6 && Math.Abs(viewPtStart.Y - viewPtEnd.Y) < 1e-6)
						continue;

					if (lines.Count > 0)
					{
						var last = lines.Last();
						// A segment that exactly reverses the previous one is dropped, so an edge
						// is not drawn back over itself.
						if (Math.Abs(last.end0.x - viewPtEnd.X) < 1e-6 && Math.Abs(last.end0.y - viewPtEnd.Y) < 1e-6 && Math.Abs(last.end1.x - viewPtStart.X) < 1e-6 && Math.Abs(last.end1.y - viewPtStart.Y) < 1e-6)
							continue;
					}

					lines.Add(CreateLine(viewPtStart, viewPtEnd));
				}
			}
		}

		/// <summary>
		/// Returns the frame points of the crop region of a reference callout.
		/// (A callout region has its own crop box, which is not to be confused with the crop box of a viewport.)
		/// </summary>
		/// <param name="context">The link symbol context.</param>
		/// <param name="lines">The list of linesegments.</param>
		private static void GetReferenceCalloutSymbolPositions(
			in LinkSymbolContext context,
			out List<Line2> lines)
		{
			IList<CurveLoop> p2 = View.GetCropRegionShapeManagerForReferenceCallout(context.View.Document, context.Viewer.Id).GetCropShape();
			lines = new List<Line2>();
			foreach (var cropRegionShape in p2)
			{
				foreach (Curve curve in cropRegionShape)
				{
					XYZ pStart = curve.GetEndPoint(0);
					XYZ pEnd = curve.GetEndPoint(1);
					pStart = TransformPointByModelToView(context, pStart);
					pEnd = TransformPointByModelToView(context, pEnd);
					lines.Add(CreateLine(pStart, pEnd));
				}
			}
		}

		/// <summary>
		/// Calculates the endpoints of the line for an elevation symbol.
		/// </summary>
		/// <param name="context">The link symbol context.</param>
		/// <param name="lines">The list of linesegments.</param>
		private static void GetElevationSymbolPositions(
			in LinkSymbolContext context,
			out List<Line2> lines)
		{
			XYZ box_sheet = context.BboxViewer.Max.Add(context.BboxViewer.Min) * 0.5;
			XYZ linestart = TransformPointByModelToView(context, box_sheet);
			// The line is one sheet unit long and points along the referenced view direction on
			// paper.
			XYZ lineend = linestart + context.ReferencedViewDirInPaperSpace;
			lines = new List<Line2>
			{
				CreateLine(linestart, lineend)
			};
		}

		/// <summary>
		/// Calculates the endpoints of the line for a section symbol.
		/// </summary>
		/// <param name="context">The link symbol context.</param>
		/// <param name="lines">The list of linesegments.</param>
		private static void GetSectionSymbolPositions(
			in LinkSymbolContext context,
			out List<Line2> lines)
		{
			XYZ min = context.BboxViewer.Min;
			XYZ max = context.BboxViewer.Max;
			View referencedView = context.ReferencedView;
			XYZ rOrigin = referencedView.Origin;
			XYZ rRightDir = referencedView.RightDirection;
			XYZ rViewDir = referencedView.ViewDirection;

			// Due to the vertical Y-axis inversion in view coordinates, the min and max values are swapped accordingly.

			if ((rRightDir.X < 0) ^ (rRightDir.Y < 0))
			{
				// The transformation appears to flip x and y coordinates when rotating.
				// We need to swap x and y coordinates in min and max accordingly.
				double temp = min.Y;
				min = new XYZ(min.X, max.Y, min.Z);
				max = new XYZ(max.X, temp, max.Z);
			}

			// These are the signed distances along the referenced view direction between the box
			// corners and the referenced view origin.
			var rorigin_minus_pmin_reviewer = rViewDir.DotProduct(rOrigin.Subtract(min));
			var pmax_reviewer_minus_rorigin = rViewDir.DotProduct(max.Subtract(rOrigin));

			// Each corner is moved along the view direction onto the plane through the referenced
			// view origin, so both endpoints lie on the section cut line.
			XYZ v_min = min.Add(rViewDir.Multiply(rorigin_minus_pmin_reviewer));
			XYZ v_max = max.Subtract(rViewDir.Multiply(pmax_reviewer_minus_rorigin));

			min = TransformPointByModelToView(context, v_min); ;
			max = TransformPointByModelToView(context, v_max);

			XYZ lineDir = max.Subtract(min).Normalize();
			// Both ends are pulled inward by SectCorrection along the line, which shortens it by
			// twice that amount.
			min = min.Add(lineDir.Multiply(SectCorrection));
			max = max.Subtract(lineDir.Multiply(SectCorrection));

			lines = new List<Line2>();

			// Viewer Direction is NOT equal to Referenced View Direction in sheet paper space.
			// To show arrow head at final result end (max).
			if (Math.Abs(lineDir.CrossProduct(context.ReferencedViewDirInPaperSpace).Z - 1) < 0.01)
			{
				lines.Add(CreateLine(min, max));
			}
			else
			{
				lines.Add(CreateLine(max, min));
			}
		}

		/// <summary>
		/// Calculates the endpoints of the line for a callout symbol.
		/// </summary>
		/// <param name="context">The link symbol context.</param>
		/// <param name="lines">The list of linesegments.</param>
		private static void GetCalloutSymbolPositions(
			in LinkSymbolContext context,
			out List<Line2> lines)
		{
			BoundingBoxXYZ bboxView2 = context.ReferencedView.CropBox;
			Transform trafo2 = bboxView2.Transform;
			/*
			 * Points are transformed from detail drafting coordinates to view drafting coordinates in reverse order (from 0 to 2), because we need to create a closed rectangle.
			 *   1 - 2
			 *   |   |
			 *   0 - 3
			 */
			XYZ pt0 = trafo2.OfPoint(new XYZ(bboxView2.Min.X, bboxView2.Min.Y, 0));
			XYZ ptProjected0 = TransformPointByModelToView(context, pt0);
			XYZ pt1 = trafo2.OfPoint(new XYZ(bboxView2.Max.X, bboxView2.Min.Y, 0));
			XYZ ptProjected1 = TransformPointByModelToView(context, pt1);
			XYZ pt2 = trafo2.OfPoint(new XYZ(bboxView2.Max.X, bboxView2.Max.Y, 0));
			XYZ ptProjected2 = TransformPointByModelToView(context, pt2);
			XYZ pt3 = trafo2.OfPoint(new XYZ(bboxView2.Min.X, bboxView2.Max.Y, 0));
			XYZ ptProjected3 = TransformPointByModelToView(context, pt3);

			lines = new List<Line2>
			{
				CreateLine(ptProjected0, ptProjected1),
				CreateLine(ptProjected1, ptProjected2),
				CreateLine(ptProjected2, ptProjected3),
				CreateLine(ptProjected3, ptProjected0)
			};
		}
		#endregion

		#region Transform point
		/// <summary>
		/// Tests whether a point lies inside a detail region's boundary.
		/// </summary>
		/// <param name="point">The point.</param>
		/// <param name="regionBoundary">The region bondary.</param>
		/// <param name="viewDir">The view direction</param>
		/// <param name="viewBreakSplitDirection">The direction of the view split, if the view is split in more portions (or null, if the view does not have a split).</param>
		/// <param name="isFirstRegion">True if this region is the first (e.g., top or left) portion of a split view.</param>
		/// <param name="isLastRegion">True if this region is the last (e.g., bottom or right) portion of a split view.</param>
		/// <returns>True if the point is inside the region, or false otherwise.</returns>
		private static bool IsPointInsideViewRegion(in XYZ point, in CurveLoop regionBoundary, in XYZ viewDir, in XYZ viewBreakSplitDirection, bool isFirstRegion, bool isLastRegion)
		{
			// In Revit the location of middle lines (middle of a view that is split into multiple smaller views) depends how the boundary is orientated.
			// Therefore this is complicated and we need to do calculations to determine this loop's orientation.
			var counterclockwise = regionBoundary.IsCounterclockwise(viewDir);
			foreach (Curve curve in regionBoundary)
			{
				XYZ start = curve.GetEndPoint(0);
				XYZ end = curve.GetEndPoint(1);
				XYZ frameDir = viewDir.CrossProduct(end - start);
				var dir = frameDir.DotProduct(viewBreakSplitDirection);
				// Edges nearly parallel to the split direction are never used to reject a point,
				// so only edges that face across the split can place a point outside this region.
				if (Math.Abs(dir) < 0.001) // Don't filter when frame distance from view centre is too small.
					continue;

				// The outer edge of the first region and the outer edge of the last region are
				// skipped, so points beyond the ends of a split view still match the first or last
				// region instead of falling through.
				if (isFirstRegion && (dir > 0) == counterclockwise)
					continue; // Do not filter top/left line of the first view.

				if (isLastRegion && (dir < 0) == counterclockwise)
					continue; // Do not filter bottom/right line of the last region.

				var directionToPoint = point - start;
				// The sign of the dot product tells which side of the edge the point lies on, and
				// the loop orientation decides which side counts as inside. One edge with the
				// point on its outer side rejects the region.
				if ((frameDir.DotProduct(directionToPoint) < 0) == counterclockwise)
					return false;
			}

			return true;
		}

		private static XYZ TransformPointByModelToView(in LinkSymbolContext context, in XYZ point)
		{
			var transform = context.CropBoxTransformInverseScaled;
			var regions = context.Regions;
			// A single region is never searched. With zero or one region, every point goes through
			// the crop box transform below.
			if (regions != null && regions.Count > 1)
			{
				// The view is split into multiple smaller views.
				// We need to calculate the transformation of the current split.
                var viewDir = context.ViewDirection;
				int regionIndex = 0;
				int lastRegionIndex = regions.Count - 1;
				foreach (var region in regions)
				{
					var regionBoundary = region.Boundary;
					// Regions are tried in order and the first match wins, so a point lying on a
					// shared middle edge goes to the earlier region.
					if (IsPointInsideViewRegion(point, regionBoundary, viewDir, context.SplitDirection, regionIndex == 0, regionIndex == lastRegionIndex))
					{
						return region.ModelToSheetViewTransform.OfPoint(point);
					}
					regionIndex++;
				}
			}

			// If the view is not split or if there is no matching transform we fallback to the main crop box transform.
			return transform.OfPoint(point);
		}

		#endregion

		private static int GetScale(View view)
		{
			// A scale of 0 is replaced by 100, which prevents a division by zero wherever 1/scale
			// is used.
			return view.Scale != 0 ? view.Scale : 100;
		}

		private static Line2 CreateLine(XYZ pt1, XYZ pt2)
		{
			return new Line2
			{
				end0 = new vim.Vector2 { x = (float)pt1.X, y = (float)pt1.Y },
				end1 = new vim.Vector2 { x = (float)pt2.X, y = (float)pt2.Y }
			};
		}
    }
}
