/*
 * Builds the list of vector markups for a printable QR page, either an A4 sheet or a sticker,
 * describing either an issue (Marker) or a model entity (EntityID). A caller picks one of the four
 * static layout instances and calls GeneratePdfWithQr. That method creates a PdfSpace for the page
 * extents and an empty markup list, then runs the subclass's BuildLayout. BuildLayout appends
 * logo, header, stamp, QR and text fields in page points. Builders that take a `currentY` by ref
 * push it down by the height they used plus spacing, so call order sets vertical placement. Page
 * wraps a finished list so it can be handed on as an IVectorPack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using info;
using link;
using markup;
using QRCoder;
using UnityEngine;
using UnityEngine.Pool;
using ralveto;
using ralveto.db;
using vim;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace QR
{
	public partial class QrPdfLayout
	{
		/// <summary>
		/// Font sizes are in page points. CreateText turns them into markup units through
		/// PdfSpace.ToUnits, so the drawn size depends on the page extents given to PdfSpace.
		/// </summary>
		public const float FontSizeNormal = 12f;
		public const float FontSizeHeader = 20f;
		public const float FontSizeHeaderSticker = 30f;
		public const float FontSizeStampSticker = 28f;

		/// <summary>
		/// The layout instances keep no per-call state; ObjectA4Layout holds only a fixed attribute
		/// list. Each GeneratePdfWithQr call builds its own PdfSpace and markup list, so one shared
		/// instance per page kind is enough.
		/// </summary>
		public static readonly ILayout<Marker> IssueA4 = new IssueA4Layout();
		public static readonly ILayout<Marker> IssueSticker = new IssueStickerLayout();
		
		public static readonly ILayout<Project.Props5.EntityID> ObjectA4 = new ObjectA4Layout();
		public static readonly ILayout<Project.Props5.EntityID> ObjectSticker = new ObjectStickerLayout();
		
		/// <summary>
		/// The non-generic part lets callers read a layout's name and page size without knowing
		/// which subject type it prints.
		/// </summary>
		public interface ILayout
		{
			string Name { get; }
			Vector2 PageExtentsPoints { get; }
		}
        
		/// <summary>
		/// T appears only as an input, so the parameter is declared contravariant.
		/// </summary>
		public interface ILayout<in T> : ILayout
		{
			/// <summary>
			/// The url is the text encoded into the QR code. The returned markups are in markup
			/// units, in the order they were added.
			/// </summary>
			Task<List<VectorDocumentProcessor.MarkupData>> GeneratePdfWithQr(T data, string url);
		}
        
		/// <summary>
		/// Helpers shared by the two issue layouts: drawing or estimating the issue's stamp, and
		/// joining its location tags and grids into display text.
		/// </summary>
		private abstract class IssueLayout : BaseLayout<Marker>
		{
			/// <summary>
			/// Stamp height in points that maps to an adt scale of 1. For example, the A4 height
			/// 36.5 gives 36.5 / 32.5 ≈ 1.12, and the sticker height 60 gives ≈ 1.85.
			/// </summary>
			protected const float PointsPerSingleStampSizeUnit = 32.5f;
            
			/// <summary>
			/// Draws the stamp only when the issue is a stamp. Otherwise it reports zero width and
			/// adds nothing. positionPoints is a top corner of the stamp: the top-left when
			/// leftCorner is true, else the top-right. The corner is moved by half the stamp size
			/// to reach the centre that SetPosition expects. Y grows down the page in points, the
			/// same way currentY does.
			/// </summary>
			protected static void BuildStamp(Marker issue, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, Vector2 positionPoints, bool leftCorner, float stampHeightPoints, out float stampWidthPoints)
			{
				if (!StampsHelperShared.IsStamp(issue))
				{
					stampWidthPoints = 0;
					return;
				}

				// Scales the stamp so its height in points matches the requested
				// stampHeightPoints.
				float adtScale = stampHeightPoints / PointsPerSingleStampSizeUnit;
				StampsHelperShared.CreateMarkups(ColorTypeEnum.Black, StampsHelperShared.GetABR(issue), 495.27557f, default, adtScale, true, out var markupLayer, out var adtLayer);

				// The layer size comes back in markup units. It is turned into points both to
				// report the width and to move the corner to the centre.
				Vector2 sizeUnits = markupLayer.size;
				Vector2 sizePoints = pdfSpace.ToPoints(sizeUnits);
				stampWidthPoints = sizePoints.x;
				
				if (leftCorner)
				{
					positionPoints.x += 0.5f * sizePoints.x;
					positionPoints.y += 0.5f * sizePoints.y;
				}
				else
				{
					positionPoints.x -= 0.5f * sizePoints.x;
					positionPoints.y += 0.5f * sizePoints.y;
				}
				
				// Both layers get the same centre and size, so the adt layer lines up exactly over
				// the markup layer.
				Vector2 positionUnits = pdfSpace.TransformToMarkupsCoordinateUnits(positionPoints);
				markupLayer.SetPosition(positionUnits, sizeUnits);
				adtLayer.SetPosition(positionUnits, sizeUnits);

				// The markup layer's render data is appended before the adt layer's.
				List<VectorDocumentProcessor.MarkupData> markupLayerData = markupLayer.GetRenderData();
				markups.AddRange(markupLayerData);
				List<VectorDocumentProcessor.MarkupData> adtLayerData = adtLayer.GetRenderData();
				markups.AddRange(adtLayerData);
			}

			/// <summary>
			/// Estimates the stamp width in points without building it, so the sticker header can
			/// centre text and stamp together before drawing. Width in units is max(text width +
			/// 1.25 × fontSize, 1.5 × fontSize). For a text 0.05 units wide, that is max(0.05 +
			/// 0.0328, 0.0394) = 0.0828. fontSize here is already in markup units, not points.
			/// </summary>
			protected static float EstimateStampWidth(Marker issue, PdfSpace pdfSpace)
			{
				if (!StampsHelperShared.IsStamp(issue))
				{
					return 0;
				}
				
				const float fontSize = 0.026248014f;
				float textWidthUnits = VectorDocumentProcessor.Instance.GetTextWidth(StampsHelperShared.GetABR(issue), fontSize, VectorDocumentProcessor.TextStyle.CondensedBold);
				
				const float adtScale = 1.5f;
				const float adtExtraPadding = 1.25f;
				
				float adtWidth = adtScale * fontSize;
				float textHeight = System.Math.Max(textWidthUnits + fontSize * adtExtraPadding, adtWidth);
				
				Vector2 sizeUnits = new Vector2(textHeight, 0);
				return pdfSpace.ToPoints(sizeUnits).x;
			}
			
			/// <summary>
			/// Joins the distinct location tags of the given type with ", ". An empty set gives an
			/// empty string, which callers take as "no field".
			/// </summary>
			protected static string GetLocationTagText(Marker issue, IssueLocationPropType type)
			{
				HashSet<string> locationTags = MarkersHelperShared.ExtractLocationTagsSet(issue, type);
				return string.Join(", ", locationTags);
			}

			/// <summary>
			/// Each grid pair is formatted by BuildGridString before joining. An issue without
			/// grids yields an empty string.
			/// </summary>
			protected static string GetGridText(Marker issue)
			{
				HashSet<(string, string)> grids = MarkersHelperShared.ExtractGridsSet(issue);
				IEnumerable<string> gridNames = grids.Select(tuple => MarkersHelperShared.BuildGridString(tuple));
				return string.Join(", ", gridNames);
			}
		}
        
		/// <summary>
		/// A4 page for an issue: a logo, a title with the stamp beside it, the QR in the right
		/// column, and labelled fields flowing down the left.
		/// </summary>
		private sealed class IssueA4Layout : IssueLayout
		{
			public override string Name => "A4_QR";
			public override Vector2 PageExtentsPoints => PdfSpace.A4ExtentsPoints;

			/// <summary>
			/// The stamp is placed right-aligned at x 545.2756, 16 points below the logo. That is
			/// where BuildA4HeaderText starts the title, and it is placed before the header so the
			/// title can be narrowed by the stamp's width. The stamp does not move currentY. The QR
			/// is placed at the Y reached after the header and does not move currentY either. So
			/// the description starts level with the QR top and runs beside it.
			/// </summary>
			protected override async Task BuildLayout(Marker data, string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups)
			{
				float currentY = 26;
				BuildHeaderLogo(pdfSpace, markups, ref currentY);
				
				const float stampHeightPoints = 36.5f; 
				Vector2 stampPositionPoints = new Vector2(545.2756f, currentY + MediumSpacing);
				BuildStamp(data, pdfSpace, markups, stampPositionPoints, false, stampHeightPoints, out float stampWidthPoints);
				
				// The title's right padding is the stamp width plus 16. Without a stamp it is
				// still 16.
				BuildA4Header(data.Title, pdfSpace, markups, stampWidthPoints + MediumSpacing, ref currentY);
				
				// The QR spans x 321.28 to 545.28 (size 224). Its right edge lines up with the
				// logo and the 495.28-wide header that starts at x 50.
				Vector2 qrPositionPoints = new Vector2(321.27557f, currentY);
				await BuildQr(url, pdfSpace, markups, qrPositionPoints, QrSizeA4);

				BuildDescription(data, pdfSpace, markups, ref currentY);
			}
			
			/// <summary>
			/// endYOfQr is fixed from the Y where the fields start: QR top + 224 + 30 padding. Any
			/// field that starts above that line is narrowed to stay clear of the QR. The local
			/// functions capture issue, pdfSpace and markups and thread Y by ref.
			/// </summary>
			private static void BuildDescription(Marker issue, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, ref float currentY)
			{
				float endYOfQr = currentY + QrSizeA4 + QrPadding;

				// Project and issue-id fields are always written. The related-object field follows
				// only when the issue has exactly one selection.
				BuildField(aux.UserText.GetLocalizedString("QrCodePdf.A4.Project"), LoadedProject.Instance.Title, ref currentY);
				BuildField(aux.UserText.GetLocalizedString("QrCodePdf.A4.IssueId"), issue.Id.ToString(), ref currentY);

				BuildRelatedObject(issue.selectionNames, ref currentY);

				// A zero-height divider with LineTypeEnum.None. BuildFieldDivider then adds 12
				// points, so it separates the identity fields from the location fields.
				BuildFieldDivider(pdfSpace, markups, GetFieldWidth(currentY), ref currentY);

				// Each location field is written only when the issue has tags of that type, so
				// missing kinds leave no gap.
				BuildIssueLocation("QrCodePdf.A4.Level", IssueLocationPropType.Level, ref currentY);
				BuildIssueLocation("QrCodePdf.A4.Room", IssueLocationPropType.Room, ref currentY);
				BuildIssueLocation("QrCodePdf.A4.Space", IssueLocationPropType.Space, ref currentY);
				BuildIssueLocation("QrCodePdf.A4.Zone", IssueLocationPropType.Zone, ref currentY);
				BuildIssueLocation("QrCodePdf.A4.Area", IssueLocationPropType.Area, ref currentY);

				BuildGrid(ref currentY);
				return;
				
				void BuildIssueLocation(string locKey, IssueLocationPropType type, ref float y)
				{
					string tagText = GetLocationTagText(issue, type);
					if (!string.IsNullOrEmpty(tagText))
					{
						BuildField(aux.UserText.GetLocalizedString(locKey), tagText, ref y);
					}
				}

				void BuildGrid(ref float y)
				{
					string gridText = GetGridText(issue);
					if (!string.IsNullOrEmpty(gridText))
					{
						BuildField(aux.UserText.GetLocalizedString("QrCodePdf.A4.Grid"), gridText, ref y);
					}
				}

				// Width is chosen from the Y where the field starts. A field that starts beside
				// the QR keeps the narrow width even if its wrapped lines run below the QR.
				void BuildField(string name, string text, ref float y)
				{
					float width = GetFieldWidth(y);
					BaseLayout<Marker>.BuildField(name, text, pdfSpace, markups, width, ref y);
				}
				
				void BuildRelatedObject(Marker.SelectionNames selectionNames, ref float y)
				{
					// No field when there are no selections, or when there are two or more.
					if (selectionNames?.Items == null || selectionNames.Items.Count != 1)
					{
						return;
					}
					string firstLineName = selectionNames.Items.First().Name;
					BuildField(aux.UserText.GetLocalizedString("QrCodePdf.A4.RelatedObject"), firstLineName, ref y);
				}
				
				// Full width is 495.28 from x 50. Beside the QR it drops by 224 + 30 to 241.28,
				// ending at x 291.28, which is 30 points left of the QR at 321.28.
				float GetFieldWidth(float elementY)
				{
					float fieldWidth = 495.27557f;
					if (elementY < endYOfQr)
					{
						fieldWidth -= QrSizeA4 + QrPadding;
					}

					return fieldWidth;
				}
			}
		}
		
		/// <summary>
		/// Sticker page for an issue: a centred id header with an optional stamp, a large centred
		/// QR, and up to two lines of level, grid and room text under it.
		/// </summary>
		private sealed class IssueStickerLayout : IssueLayout
		{
			public override string Name => "sticker_QR";
			public override Vector2 PageExtentsPoints => PdfSpace.StickerExtentsPoints;

			/// <summary>
			/// The header moves Y from 30 to 77 (35 line + 12 spacing), and the QR top is set
			/// there. The location text is built first because its result sets the QR size. When it
			/// fits one line, or there is no location text, the QR grows from 400 to 435 points
			/// into the space saved from the second line.
			/// </summary>
			protected override async Task BuildLayout(Marker issue, string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups)
			{
				float currentY = 30;
				
				BuildStickerHeader(issue, pdfSpace, markups, ref currentY);
				bool descriptionFitsInOneLine = BuildBottomDescription(issue, pdfSpace, markups, currentY);
				await BuildQr(url, pdfSpace, markups, currentY, descriptionFitsInOneLine);
			}

			/// <summary>
			/// Header text is the localized issue-id label, a space, and the id. It is drawn with
			/// the stamp when the issue has one.
			/// </summary>
			private static void BuildStickerHeader(Marker issue, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, ref float currentY)
			{
				string headerText = "QrCodePdf.Sticker.IssueId".LocalizeString() + " " + issue.Id;

				if (StampsHelperShared.IsStamp(issue))
				{
					BuildStickerHeaderWithStamp(headerText, pdfSpace, markups, currentY, issue);
				}
				else
				{
					BuildStickerHeaderNoStamp(headerText, pdfSpace, markups, currentY);
				}
				
				// The header always takes one sticker text line plus 12 points, whether or not a
				// stamp is drawn.
				currentY += TextLineHeightSticker + SmallSpacing;
			}
			
			/// <summary>
			/// Texts are passed in the order level, grid, room. Each width is estimated at the
			/// sticker header font size. Empty texts are dropped later by BuildStickerLocations.
			/// </summary>
			private static bool BuildBottomDescription(Marker issue, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY)
			{
				(string text, float widthPoints) levelTextAndWidth = GetLocationTextAndWidth(issue, IssueLocationPropType.Level, pdfSpace);
				(string text, float widthPoints) gridsTextAndWidth = GetGridTextAndWidth(issue, pdfSpace);
				(string text, float widthPoints) roomTextAndWidth = GetLocationTextAndWidth(issue, IssueLocationPropType.Room, pdfSpace);

				BuildStickerLocations(pdfSpace, markups, currentY, levelTextAndWidth, gridsTextAndWidth, roomTextAndWidth, out bool fitsInOneLine);
				
				return fitsInOneLine;
			}
			
			/// <summary>
			/// The QR square is centred on x 297.6378. For a 435-point QR that puts its left edge
			/// at 297.6378 − 217.5 = 80.14.
			/// </summary>
			private static async Task BuildQr(string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY, bool descriptionFitsInOneLine)
			{
				float qrSizePoints = QrSizeSticker + (descriptionFitsInOneLine ? TextLineHeightSticker : 0);
				Vector2 qrPositionPoints = new Vector2(297.6378f - qrSizePoints / 2, currentY);
				await BuildQr(url, pdfSpace, markups, qrPositionPoints, qrSizePoints);
			}

			/// <summary>
			/// Text, a 10-point gap and the estimated stamp width are centred as one block on x
			/// 273.6378. The text is raised 5.5 points and the stamp 7 points from currentY. The
			/// stamp is positioned by its top-left corner at the end of the text plus the gap, with
			/// a 60-point height.
			/// </summary>
			private static void BuildStickerHeaderWithStamp(string headerText, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY, Marker issue)
			{
				float headerTextWidthPoints = EstimateStickerTextWidth(headerText, pdfSpace);
				float stampWidthPoints = EstimateStampWidth(issue, pdfSpace);
				float totalWidthPoints = headerTextWidthPoints + 10 + stampWidthPoints;

				Vector2 textPositionPoints = new Vector2(273.6378f - totalWidthPoints / 2, currentY - 5.5f);
				Rect textRectPoints = new Rect(textPositionPoints, new Vector2(headerTextWidthPoints, TextLineHeightSticker));
				CreateStickerText(headerText, pdfSpace, markups, textRectPoints);
				
				Vector2 stampPositionPoints = new Vector2(textPositionPoints.x + 10 + headerTextWidthPoints, currentY - 7);
				BuildStamp(issue, pdfSpace, markups, stampPositionPoints, true, 60, out _);
			}

			/// <summary>
			/// Pairs the joined grid text with its estimated sticker width, for
			/// BuildStickerLocations.
			/// </summary>
			private static (string text, float widthPoints) GetGridTextAndWidth(Marker issue, PdfSpace pdfSpace)
			{
				string text = GetGridText(issue);
				float widthPoints = EstimateStickerTextWidth(text, pdfSpace);
				return (text, widthPoints);
			}

			private static (string text, float widthPoints) GetLocationTextAndWidth(Marker issue, IssueLocationPropType type, PdfSpace pdfSpace)
			{
				string text = GetLocationTagText(issue, type);
				float widthPoints = EstimateStickerTextWidth(text, pdfSpace);
				return (text, widthPoints);
			}
		}
		
		/// <summary>
		/// Helpers for entity layouts: they read an entity's attribute values and its level, room
		/// and grid location from the scene.
		/// </summary>
		private abstract class ObjectLayout : BaseLayout<Project.Props5.EntityID>
		{
			/// <summary>
			/// Wraps the single entity in a pooled list, which goes back to the pool when the
			/// method ends. Returns null when the query result is not Ok. Otherwise it returns the
			/// props of the first item.
			/// </summary>
			protected static async Task<IReadOnlyList<Project.Props5.AttribValue>> GetEntityAttribValuesAsync(Project.Props5.EntityID data, List<AttribBase> attributes)
			{
				using var _ = ListPool<Project.Props5.EntityID>.Get(out List<Project.Props5.EntityID> entityIDs);
				entityIDs.Add(data);

				SceneBuilder.TreeModelResultQuickAttribValues attribResult = await SceneBuilder.Instance.TreeModel.GetQuickAttribValuesAsync(entityIDs, attributes, true, 0);
				if (attribResult.Result != SceneBuilder.TreeModelResult.Ok)
				{
					return null;
				}

				return attribResult.Items[0].Props;
			}
			
			/// <summary>
			/// Looks up the location at the middle of the entity's bounding box. It returns null
			/// when the entity has no bounding box or the lookup is not Ok. The lookup runs with
			/// CancellationToken.None, so it cannot be cancelled from here.
			/// </summary>
			protected static async Task<Marker.Prop> GetEntityLocationPropAsync(Project.Props5.EntityID data)
			{
				var sceneBuilder = SceneBuilder.Instance;
				if (!sceneBuilder.TreeModel.GetAABB(data, out Vector3 AABBMin, out Vector3 AABBMax))
				{
					return null;
				}
				Vector3 location = Vector3.Lerp(AABBMin, AABBMax, 0.5f);
				var res = await sceneBuilder.GetLocationPropAsync(CancellationToken.None, location);
				if (res.Item1.IsOk)
				{
					return res.Item2; 
				}
				return null;
			}

			/// <summary>
			/// A pooled HashSet drops duplicates, for example a closest grid that also appears
			/// among the nearby intersections. string.Join runs before the return, so the set is
			/// read fully before it goes back to the pool at scope end. No grids gives an empty
			/// string.
			/// </summary>
			protected static string GetGridsText(Marker.Prop prop)
			{
				using var _ = CollectionPool<HashSet<SGridPair>, SGridPair>.Get(out var grids);
				if (prop.ClosestGrid != null)
				{
					grids.Add(prop.ClosestGrid.GridPair);
				}
				grids.AddRange(prop.GridIntersectionsInProximity);
				
				return string.Join(", ", grids.Select(pair => MarkersHelperShared.BuildGridString(pair)));
			}
		}

		/// <summary>
		/// A4 page for an entity: the entity name as title, the QR, then the project, the listed
		/// attribute values and the location fields.
		/// </summary>
		private sealed class ObjectA4Layout : ObjectLayout
		{
			/// <summary>
			/// Attribute values to show as fields: two source-file attributes and a type attribute,
			/// written in the order the query returns them.
			/// </summary>
			private readonly List<AttribBase> attributes = new()
			{
				EntityAttributes.EvvirelSourceFileAttrib,
				EntityAttributes.NwSourceFileAttrib,
				EntityAttributes.NwTypeAttrib
			};
			
			public override string Name => "A4_QR";
			public override Vector2 PageExtentsPoints => PdfSpace.A4ExtentsPoints;
			
			/// <summary>
			/// The title is the entity name, or "Unknown", with no right padding because this
			/// layout has no stamp.
			/// </summary>
			protected override async Task BuildLayout(Project.Props5.EntityID data, string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups)
			{
				float currentY = 26;
				BuildHeaderLogo(pdfSpace, markups, ref currentY);

				BuildA4Header(SceneBuilder.Instance.TreeModel.GetEvvirelName(data, "Unknown"), pdfSpace, markups, 0, ref currentY);
				
				Vector2 qrPositionPoints = new Vector2(321.27557f, currentY);
				await BuildQr(url, pdfSpace, markups, qrPositionPoints, QrSizeA4);
				
				// currentY is passed by value. BuildDescription keeps its own copy and nothing
				// after it needs the final Y.
				await BuildDescription(data, pdfSpace, markups, currentY);
			}
			
			/// <summary>
			/// Fields are written top to bottom: project, each attribute as "display_name:" and its
			/// value, a divider, then the location tags and grids. If the attribute query fails,
			/// output stops after the project field. If the location is unknown, it stops after the
			/// divider. The local BuildField changes the captured currentY parameter.
			/// </summary>
			private async Task BuildDescription(Project.Props5.EntityID data, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY)
			{
				float endYOfQr = currentY + QrSizeA4 + QrPadding;
				
				BuildField(aux.UserText.GetLocalizedString("QrCodePdf.A4.Project"), LoadedProject.Instance.Title);

				var ownProps = await GetEntityAttribValuesAsync(data, attributes);
				if (ownProps == null)
				{
					return;
				}

				foreach (Project.Props5.AttribValue attribValue in ownProps)
				{
					BuildField(attribValue.Attrib.display_name + ":", attribValue.Value.ToString());
				}

				BuildFieldDivider(pdfSpace, markups, GetFieldWidth(currentY), ref currentY);

				Marker.Prop prop = await GetEntityLocationPropAsync(data);
				if (prop == null)
				{
					return;
				}

				BuildTag("QrCodePdf.A4.Level", prop.Level);
				BuildTag("QrCodePdf.A4.Room", prop.Room);
				BuildTag("QrCodePdf.A4.Space", prop.Space);
				BuildTag("QrCodePdf.A4.Zone", prop.Zone);
				BuildTag("QrCodePdf.A4.Area", prop.Area);

				BuildGrid();
				return;
				
				// A location kind is skipped when its tag is null or empty.
				void BuildTag(string locKey, string tag)
				{
					if (!string.IsNullOrEmpty(tag))
					{
						BuildField(aux.UserText.GetLocalizedString(locKey), tag);
					}
				}

				void BuildGrid()
				{
					string gridText = GetGridsText(prop);
					if (!string.IsNullOrEmpty(gridText))
					{
						BuildField(aux.UserText.GetLocalizedString("QrCodePdf.A4.Grid"), gridText);
					}
				}

				
				// Width is picked at the current Y, with the same narrowing beside the QR as in
				// the issue layout.
				void BuildField(string name, string text)
				{
					float width = GetFieldWidth(currentY);
					BaseLayout<Project.Props5.EntityID>.BuildField(name, text, pdfSpace, markups, width, ref currentY);
				}

				float GetFieldWidth(float elementY)
				{
					float fieldWidth = 495.27557f;
					if (elementY < endYOfQr)
					{
						fieldWidth -= QrSizeA4 + QrPadding;
					}

					return fieldWidth;
				}
			}
		}
		
		/// <summary>
		/// Sticker page for an entity: the same sequence as the issue sticker, but the header never
		/// has a stamp and the location comes from an async scene lookup.
		/// </summary>
		private sealed class ObjectStickerLayout : ObjectLayout
		{
			public override string Name => "sticker_QR";
			public override Vector2 PageExtentsPoints => PdfSpace.StickerExtentsPoints;

			/// <summary>
			/// Header first (Y 30 → 77). Then the location text, whose single-line result sets the
			/// QR size. Then the QR at Y 77.
			/// </summary>
			protected override async Task BuildLayout(Project.Props5.EntityID data, string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups)
			{
				float currentY = 30;
				
				BuildStickerHeader(data, pdfSpace, markups, ref currentY);
				bool descriptionFitsInOneLine = await BuildBottomDescription(data, pdfSpace, markups, currentY);
				await BuildQrSticker(url, pdfSpace, markups, currentY, descriptionFitsInOneLine);
			}

			/// <summary>
			/// Header is the entity name, or "Unknown", drawn across the full sticker width.
			/// </summary>
			private static void BuildStickerHeader(Project.Props5.EntityID data, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, ref float currentY)
			{
				string headerText = SceneBuilder.Instance.TreeModel.GetEvvirelName(data, "Unknown");
				BuildStickerHeaderNoStamp(headerText, pdfSpace, markups, currentY);
				currentY += TextLineHeightSticker + SmallSpacing;
			}
			
			/// <summary>
			/// With no location, nothing is drawn and true is returned, so the QR takes its larger
			/// 435-point size. Null or empty level or room text gets width 0 and is filtered out by
			/// BuildStickerLocations.
			/// </summary>
			private async Task<bool> BuildBottomDescription(Project.Props5.EntityID data, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY)
			{
				Marker.Prop prop = await GetEntityLocationPropAsync(data);
				if (prop == null)
				{
					return true;
				}

				(string text, float widthPoints) levelText = (prop.Level, EstimateStickerTextWidth(prop.Level, pdfSpace));
				(string text, float widthPoints) roomText = (prop.Room, EstimateStickerTextWidth(prop.Room, pdfSpace));
				(string text, float widthPoints) gridText = GetGridTextAndWidth(prop, pdfSpace);
				BuildStickerLocations(pdfSpace, markups, currentY, levelText, gridText, roomText, out bool fitsInOneLine);
				
				return fitsInOneLine;
			}
			
			
			/// <summary>
			/// Pairs the grid text from the location prop with its estimated sticker width.
			/// </summary>
			private static (string text, float widthPoints) GetGridTextAndWidth(Marker.Prop prop, PdfSpace pdfSpace)
			{
				string text = GetGridsText(prop);
				float widthPoints = EstimateStickerTextWidth(text, pdfSpace);
				return (text, widthPoints);
			}
		}

		/// <summary>
		/// Base layout: the shared constants, the entry point, and the text, divider, field and
		/// sticker-line builders. All positions are in page points with y growing down the page.
		/// </summary>
		private abstract class BaseLayout<T> : ILayout<T>
		{
			/// <summary>
			/// Vertical gaps in points added between blocks as currentY advances.
			/// </summary>
			protected const float MicroSpacing = 4;
			protected const float SmallSpacing = 12;
			protected const float MediumSpacing = 16;
			protected const float LargeSpacing = 32;
			
			/// <summary>
			/// QR edge lengths in points. QrPadding is the gap kept between A4 fields and the QR.
			/// </summary>
			protected const float QrSizeA4 = 224;
			protected const float QrSizeSticker = 400;
			protected const float QrPadding = 30;
			
			/// <summary>
			/// Sticker text metrics: each line is 35 points tall, divider bars are 1 × 28, and
			/// texts on a line are 50 apart. The same 50 is also used as the left x of A4 text
			/// blocks.
			/// </summary>
			public const float TextLineHeightSticker = 35;
			public const float TextLinesDividerHeightSticker = 28;
			public const float TextLinesDividerWidthSticker = 1;
			public const float TextLinesGapBlockWidthSticker = 50;

			public abstract string Name { get; }
			public abstract Vector2 PageExtentsPoints { get; }
			
			protected abstract Task BuildLayout(T data, string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups);

			/// <summary>
			/// Each call gets a fresh PdfSpace and markup list, so concurrent calls on a shared
			/// layout do not share output.
			/// </summary>
			public async Task<List<VectorDocumentProcessor.MarkupData>> GeneratePdfWithQr(T data, string url)
			{
				var pdfCoords = new PdfSpace(PageExtentsPoints);
				
				List<VectorDocumentProcessor.MarkupData> markups = new List<VectorDocumentProcessor.MarkupData>();
				await BuildLayout(data, url, pdfCoords, markups);
				return markups;
			}
			
			/// <summary>
			/// The QR is a square of the given size. Its top-left corner is at position, in points.
			/// </summary>
			protected static async Task BuildQr(string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, Vector2 position, float size)
			{
				IReadOnlyList<VectorDocumentProcessor.MarkupData> qrData = await CreateQrFromUrl(url, new Rect
				{
					position = position,
					size = new Vector2(size, size)
				}, pdfSpace);
				markups.AddRange(qrData);
			}
			
			/// <summary>
			/// Same sizing as IssueStickerLayout.BuildQr. The QR is centred on x 297.6378 and grows
			/// by one sticker line when the location text fits on one line.
			/// </summary>
			protected static async Task BuildQrSticker(string url, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY, bool descriptionFitsInOneLine)
			{
				float qrSizePoints = QrSizeSticker + (descriptionFitsInOneLine ? TextLineHeightSticker : 0);
				Vector2 qrPositionPoints = new Vector2(297.6378f - qrSizePoints / 2, currentY);
				await BuildQr(url, pdfSpace, markups, qrPositionPoints, qrSizePoints);
			}
			
			/// <summary>
			/// The title is narrowed by rightTextPadding. The 2-point divider under it spans the
			/// full 495.28 from x 50. Then 32 points are added before the content.
			/// </summary>
			protected static void BuildA4Header(string text, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float rightTextPadding, ref float currentY)
			{
				BuildA4HeaderText(text, pdfSpace, markups, 495.27557f - rightTextPadding, ref currentY);
				BuildA4Divider(pdfSpace, markups, 2, 495.27557f, LineTypeEnum.Type2, OpacityTypeEnum.Opacity100, ref currentY);
				currentY += LargeSpacing;
			}
			
			/// <summary>
			/// The header box starts at x 24 and is 547.28 wide, so its centre is at 24 + 273.64 =
			/// 297.64. Centre alignment in CreateStickerText keeps the text there.
			/// </summary>
			protected static void BuildStickerHeaderNoStamp(string headerText, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY)
			{
				Rect textRectPoints = new Rect(new Vector2(24, currentY), new Vector2(547.2756f, TextLineHeightSticker));
				CreateStickerText(headerText, pdfSpace, markups, textRectPoints);
			}
			
			/// <summary>
			/// The logo is right-aligned to x 545.28 with its drawn height taken from its SVG
			/// description at scale 1. currentY grows by 4 + height + 4.
			/// </summary>
			protected static void BuildHeaderLogo(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, ref float currentY)
			{
				var svg = VectorDocumentProcessor.Instance.EvvirelPdfHeaderLogo;
				var pathObject = svg.Desc;
				const float scale = 1;
				float heightPoints = scale * pathObject.height;
				
				currentY += 4;
				
				Vector2 positionPoints = new Vector2(545.2756f - scale * pathObject.width, currentY);
				VectorDocumentProcessor.MarkupData logoData = aux.MarkupHelper.GetArbitraryShapeVector(svg, pdfSpace.TransformToMarkupCoordinatePoints(positionPoints, heightPoints), scale, false, OpacityTypeEnum.Opacity100, default, out _);
				markups.Add(logoData);
				
				currentY += heightPoints + 4;
			}
			
			/// <summary>
			/// The title starts 16 points down at x 50, inside a box 76 points tall. It wraps and
			/// is trimmed with an ellipsis. currentY then moves by the measured text height plus
			/// 16, not by the full box height.
			/// </summary>
			private static void BuildA4HeaderText(string text, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float widthPoints, ref float currentY)
			{
				currentY += MediumSpacing;

				const float fontSizePoints = FontSizeHeader;
				const VectorDocumentProcessor.TextWrapMode textWrapMode = VectorDocumentProcessor.TextWrapMode.Wrap;
				const VectorDocumentProcessor.TextTrimMode textTrimMode = VectorDocumentProcessor.TextTrimMode.CharacterEllipsis;
				Vector2 positionPoints = new Vector2(TextLinesGapBlockWidthSticker, currentY);
				Rect headerTextRect = new Rect(positionPoints, new Vector2(widthPoints, 76));
				IReadOnlyList<VectorDocumentProcessor.MarkupData> headerMarkups = CreateText(text, fontSizePoints, TextStyleEnum.CondensedBold, headerTextRect, pdfSpace, out var extents, wrapMode: textWrapMode, trimMode: textTrimMode);
				markups.AddRange(headerMarkups);

				currentY += extents.y + MediumSpacing;
			}
			
			/// <summary>
			/// Half the height is added before the divider and half after, so the divider is
			/// centred on the line between them. The total advance equals its height.
			/// </summary>
			protected static void BuildA4Divider(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float height, float width, LineTypeEnum type, OpacityTypeEnum opacity, ref float currentY)
			{
				float halfHeight = 0.5f * height;
				currentY += halfHeight;
				IReadOnlyList<VectorDocumentProcessor.MarkupData> dividerMarkups = CreateDivider(new Rect(new Vector2(TextLinesGapBlockWidthSticker, currentY), new Vector2(width, height)), pdfSpace, type, opacity);
				markups.AddRange(dividerMarkups);
				currentY += halfHeight; 
			}
			
			/// <summary>
			/// The name is drawn in Regular. The value is drawn in CondensedBold in a box that
			/// starts at the same x, prefixed by enough spaces to clear the name. This way the
			/// value's first line starts after the name and wrapped lines return to the left edge.
			/// For example, a 40-point name with 3-point spaces gives ceil(13.33) = 14 spaces.
			/// currentY advances by the value's measured height plus 12.
			/// </summary>
			protected static void BuildField(string name, string text, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float widthPoints, ref float currentY)
			{
				const float fontSizePoints = FontSizeNormal;
				string nameWithWhitespaces = name + " ";
				
				float charWidthPoints = EstimateTextWidth(' '.ToString(), pdfSpace, fontSizePoints, TextStyleEnum.Regular);
				float nameWidthPoints = EstimateTextWidth(nameWithWhitespaces, pdfSpace, fontSizePoints, TextStyleEnum.Regular);
				
				// A zero-height box with no wrapping and no trimming, so the name stays on one
				// line.
				const float nameRectHeightPoints = 0;
				IReadOnlyList<VectorDocumentProcessor.MarkupData> nameMarkups = CreateText(nameWithWhitespaces, fontSizePoints, TextStyleEnum.Regular,
					new Rect(new Vector2(TextLinesGapBlockWidthSticker, currentY), new Vector2(nameWidthPoints, nameRectHeightPoints)), pdfSpace, out _, wrapMode: VectorDocumentProcessor.TextWrapMode.None, trimMode: VectorDocumentProcessor.TextTrimMode.None);
				markups.AddRange(nameMarkups);
				
				int whitespaceCount = (int) System.Math.Ceiling(nameWidthPoints / charWidthPoints);
				string textWithPadding = new string(' ', whitespaceCount) + text;

				const float textRectHeightPoints = 60;
				IReadOnlyList<VectorDocumentProcessor.MarkupData> messageMarkups = CreateText(textWithPadding, fontSizePoints, TextStyleEnum.CondensedBold,
					new Rect(new Vector2(TextLinesGapBlockWidthSticker, currentY), new Vector2(widthPoints, textRectHeightPoints)), pdfSpace, out var extents, wrapMode: VectorDocumentProcessor.TextWrapMode.Wrap, trimMode: VectorDocumentProcessor.TextTrimMode.CharacterEllipsis);
				markups.AddRange(messageMarkups);
				
				currentY += extents.y + SmallSpacing;
			}
			
			/// <summary>
			/// Adds an invisible zero-height divider, then 12 points, so the net effect is a
			/// 12-point gap.
			/// </summary>
			protected static void BuildFieldDivider(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float width, ref float currentY)
			{
				BuildA4Divider(pdfSpace, markups, 0, width, LineTypeEnum.None, OpacityTypeEnum.None, ref currentY);
				currentY += SmallSpacing;
			}
			
			/// <summary>
			/// Null or empty text measures 0. Otherwise the width comes from GetTextExtents with
			/// infinite wrapping and a zero box width, then is converted back to points.
			/// </summary>
			private static float EstimateTextWidth(string text, PdfSpace pdfCoords, float fontSizePoints, TextStyleEnum style)
			{
				if (string.IsNullOrEmpty(text))
				{
					return 0;
				}
				
				VectorDocumentProcessor.TextStyle vectorStyle = TextStyleToVectorStyle(style);
				float fontSizeUnits = pdfCoords.ToUnits(fontSizePoints);
				const float markupBoxWidthUnits = 0;
				(float textWidthUnits, _) = VectorDocumentProcessor.GetTextExtents(text, fontSizeUnits, vectorStyle, VectorDocumentProcessor.TextWrapMode.WrapInfinit, VectorDocumentProcessor.TextTrimMode.None, markupBoxWidthUnits, 0);
				Vector2 sizeUnits = new Vector2(textWidthUnits, 0);
				return pdfCoords.ToPoints(sizeUnits).x;
			}
			
			/// <summary>
			/// Sticker text is centred in its box, does not wrap, and is trimmed with an ellipsis
			/// when too wide. The returned extents, in points, let callers advance x by the width
			/// actually drawn.
			/// </summary>
			protected static Vector2 CreateStickerText(string headerText, PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, Rect textRect)
			{
				IReadOnlyList<VectorDocumentProcessor.MarkupData> printerCodeMarkup = CreateText(headerText, FontSizeHeaderSticker, TextStyleEnum.CondensedBold, textRect, pdfSpace, out var sizeSticker, TextAlignmentEnum.Center, VectorDocumentProcessor.TextWrapMode.None, VectorDocumentProcessor.TextTrimMode.CharacterEllipsis);
				markups.AddRange(printerCodeMarkup);
				return sizeSticker;
			}

			/// <summary>
			/// Estimates width at the sticker header size in Regular style. BuildTextsLineSticker
			/// and CheckTextsFitInOneLineSticker use these widths.
			/// </summary>
			protected static float EstimateStickerTextWidth(string text, PdfSpace pdfSpace)
			{
				return EstimateTextWidth(text, pdfSpace, FontSizeHeaderSticker, TextStyleEnum.Regular);
			}
			
			/// <summary>
			/// Empty texts are dropped first. With none left, nothing is drawn and fitsInOneLine is
			/// true. Text starts 12 points below the bottom of a 400-point QR. On a single line it
			/// moves down one more line height, into the space the larger QR will fill.
			/// </summary>
			protected static void BuildStickerLocations(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, float currentY, (string text, float widthPoints) level, (string text, float widthPoints) grid, (string text, float widthPoints) room, out bool fitsInOneLine)
			{
				var stickerLocationsText = new [] { level, grid, room }.Where(x => !string.IsNullOrEmpty(x.text)).ToArray();
				if (stickerLocationsText.Length == 0)
				{
					fitsInOneLine = true;
					return;
				}
				float stickerTextStartY = currentY + QrSizeSticker + SmallSpacing;
				fitsInOneLine = CheckTextsFitInOneLineSticker(stickerLocationsText);

				if (fitsInOneLine)
				{
					stickerTextStartY += TextLineHeightSticker;
					BuildTextsInSingleLineSticker(pdfSpace, markups, stickerLocationsText, stickerTextStartY);
				}
				else
				{
					BuildTextsInTwoLinesSticker(pdfSpace, markups, stickerLocationsText, stickerTextStartY);
				}
			}

			/// <summary>
			/// The line is centred on x 297.6378 using the total of the estimated widths plus
			/// 50-point gaps.
			/// </summary>
			private static void BuildTextsInSingleLineSticker(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, (string text, float widthPoints)[] texts, float textStartY)
			{
				float lineTotalWidth = GetTextsLineTotalWidthSticker(texts);
				float lineStartX = 297.6378f - lineTotalWidth / 2;
				Vector2 lineStartPosPoints = new Vector2(lineStartX, textStartY);
				
				BuildTextsLineSticker(pdfSpace, markups, texts, lineStartPosPoints, lineTotalWidth);
			}
			
			/// <summary>
			/// Places texts left to right. If the whole span fits in 547.28, each text keeps its
			/// estimated width. Otherwise each is capped at an equal share of the width still left
			/// after gaps. For three texts on a 547.28 line, the share is (547.28 − 100) / 3 =
			/// 149.09. After each text but the last, a divider bar goes in the middle of the
			/// 50-point gap. x advances by the measured drawn width plus the gap, and the remaining
			/// line width shrinks by the same amount.
			/// </summary>
			private static void BuildTextsLineSticker(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, Span<(string text, float widthPoints)> texts, Vector2 startPosPoints, float lineWidthPoints)
			{
				float currentX = startPosPoints.x;
				bool textsFitOneLine = CheckTextsFitInOneLineSticker(texts);
				
				for (var index = 0; index < texts.Length; index++)
				{
					ref var text = ref texts[index];
					
					float availableWidth = CalculateAvailableWidthAtLine(lineWidthPoints, texts.Length - index);
					float textWidth = textsFitOneLine ? text.widthPoints : Mathf.Min(availableWidth, text.widthPoints);
					
					Rect textRectPoints = new Rect(new Vector2(currentX, startPosPoints.y), new Vector2(textWidth, TextLineHeightSticker));
					float actualTextLocationSize = CreateStickerText(text.text, pdfSpace, markups, textRectPoints).x;

					if (index < texts.Length - 1)
					{
						float dividerStartX = currentX + actualTextLocationSize + TextLinesGapBlockWidthSticker / 2;
						// The 28-point bar starts 7 points below the line top, which centres it in
						// the 35-point line.
						float dividerStartY = startPosPoints.y + 7;
						Rect dividerRect = new Rect(new Vector2(dividerStartX, dividerStartY), new Vector2(TextLinesDividerWidthSticker, TextLinesDividerHeightSticker));
						markups.AddRange(CreateDivider(dividerRect, pdfSpace, LineTypeEnum.Type2, OpacityTypeEnum.Opacity100));
						actualTextLocationSize += TextLinesGapBlockWidthSticker;
					}
					
					currentX += actualTextLocationSize;
					lineWidthPoints -= actualTextLocationSize;
				}

				// For itemCount texts there are itemCount − 1 gaps left on the line.
				float CalculateAvailableWidthAtLine(float lineWidth, int itemCount)
				{
					return (lineWidth - TextLinesGapBlockWidthSticker * (itemCount - 1)) / itemCount;
				}
			}
			
			/// <summary>
			/// Grows the first line one text at a time until the prefix no longer fits. So the
			/// first line ends with the text that made it overflow, and is then squeezed to 547.28.
			/// For widths 300, 300 and 100: the prefix 300 fits, 300 + 50 + 300 = 650 does not, so
			/// two texts go on line one and one text on line two. A single text wider than 547.28
			/// stands alone on line one.
			/// </summary>
			private static void BuildTextsInTwoLinesSticker(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, (string text, float widthPoints)[] texts, float textStartY)
			{
				Span<(string text, float widthPoints)> firstLineTexts;
				int splittingIndex = 0;
				
				do
				{
					splittingIndex++;
					firstLineTexts = new Span<(string text, float widthPoints)>(texts, 0, splittingIndex);
				}
				while (CheckTextsFitInOneLineSticker(firstLineTexts));
				
				float firstLineWidth = GetTextsLineTotalWidthSticker(firstLineTexts);
				firstLineWidth = Mathf.Min(547.2756f, firstLineWidth);
				float firstLineStartX = 297.6378f - firstLineWidth / 2;
				Vector2 firstLineStartPosPoints = new Vector2(firstLineStartX, textStartY);
				BuildTextsLineSticker(pdfSpace, markups, firstLineTexts, firstLineStartPosPoints, firstLineWidth);
				
				// The rest of the texts go on the second line, 35 points lower. This span is empty
				// when only the full set overflowed, and then nothing is drawn.
				Span<(string text, float widthPoints)> secondLineTexts = new Span<(string text, float widthPoints)>(texts, splittingIndex, texts.Length - splittingIndex);
				float secondLineWidth = GetTextsLineTotalWidthSticker(secondLineTexts);
				secondLineWidth = Mathf.Min(547.2756f, secondLineWidth);
				float secondLineStartX = 297.6378f - secondLineWidth / 2;
				// Both line widths are capped at 547.28, so neither line starts left of x 24.
				secondLineStartX = Mathf.Max(secondLineStartX, 24);
				Vector2 secondLineStartPosPoints = new Vector2(secondLineStartX, textStartY + TextLineHeightSticker);
				BuildTextsLineSticker(pdfSpace, markups, secondLineTexts, secondLineStartPosPoints, secondLineWidth);
			}

			/// <summary>
			/// 547.2756 is the usable sticker text width, the same width as the header box.
			/// </summary>
			private static bool CheckTextsFitInOneLineSticker(Span<(string text, float widthPoints)> texts)
			{
				float totalWidth = GetTextsLineTotalWidthSticker(texts);
				return totalWidth <= 547.2756f;
			}
			
			/// <summary>
			/// Total = sum of the widths + 50 per gap. For example, 200, 150 and 100 give 450 + 100
			/// = 550, which is over 547.28, so the texts need two lines.
			/// </summary>
			private static float GetTextsLineTotalWidthSticker(Span<(string text, float widthPoints)> texts)
			{
				if (texts.Length == 0)
				{
					return 0;
				}
				
				int gapsCount = Math.Max(texts.Length - 1, 0);
				float gapsTotalWidth = TextLinesGapBlockWidthSticker * gapsCount;
				float totalWidth = gapsTotalWidth;
				foreach ((_, float widthPoints) in texts)
				{
					totalWidth += widthPoints;
				}

				return totalWidth;
			}
		}

		/// <summary>
		/// Only Regular maps to the regular vector style. Every other enum value is drawn
		/// CondensedBold.
		/// </summary>
		private static VectorDocumentProcessor.TextStyle TextStyleToVectorStyle(TextStyleEnum style)
		{
			return style switch
			{
				TextStyleEnum.Regular => VectorDocumentProcessor.TextStyle.Regular,
				_ => VectorDocumentProcessor.TextStyle.CondensedBold
			};
		}

		/// <summary>
		/// UnpackVector ignores extents and returns the same list instance given to the
		/// constructor, so later changes to that list show up in the page.
		/// </summary>
		public sealed class Page : IVectorPack
		{
			private readonly List<VectorDocumentProcessor.MarkupData> data;

			public Page(List<VectorDocumentProcessor.MarkupData> data)
			{
				this.data = data;
			}
			
			public List<VectorDocumentProcessor.MarkupData> UnpackVector(Vector2 extents)
			{
				return data;
			}
		}
	}
}
