/*
 * Turns a URL into QR markups and builds the text, divider and debug rectangles that the layouts
 * place, all from page-point rectangles converted to markup units through PdfSpace. QR bits are
 * computed on a thread-pool task. The bit rows are then scanned row by row, and each horizontal
 * run of dark modules becomes one black rectangle instead of one per module. Modules under the
 * centred icon are left out, and the icon markup is appended after them. CreateText and
 * CreateDivider supply the layouts with measured text boxes and filled rectangles.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using link;
using markup;
using QRCoder;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace QR
{
	partial class QrPdfLayout
	{
		/// <summary>
		/// QR bit generation runs on the thread pool. The bit rows include a border of QrBorder
		/// modules on every side, which is not drawn.
		/// </summary>
		private static async Task<IReadOnlyList<VectorDocumentProcessor.MarkupData>> CreateQrFromUrl(string url, Rect qrRect, PdfSpace pdfSpace)
		{
			IReadOnlyList<BitArray> qrBitsData = await Task.Run(() => QrCodesHelper.GenerateBitsForUrl(url)).ConfigureAwait(false);
			return CreateMarkupsForQrAndEvvirelIcon(qrBitsData, qrRect, pdfSpace);
		}

		private static IReadOnlyList<VectorDocumentProcessor.MarkupData> CreateMarkupsForQrAndEvvirelIcon(IReadOnlyList<BitArray> qrBitsData, Rect qrRect, PdfSpace pdfSpace)
		{
			// Module size = rect size / number of inner modules. For example, 224 points over 21
			// inner modules gives about 10.67 points per module.
			var qrBitSize = qrRect.size / (qrBitsData.Count - 2 * QrCodesHelper.QrBorder);
			
			const float iconAdtScale = 1f;
			var icon = VectorDocumentProcessor.Instance.QrEvvirelIcon;
			var desc = icon.Desc;
			// The icon keeps its SVG size at scale 1 and is centred on the QR.
			Rect iconRect = new Rect
			{
				size = new Vector2(desc.width, desc.height) * iconAdtScale,
				center = qrRect.center
			};
			// The icon's area in module coordinates, with the lower edge floored and the upper
			// edge ceiled, so any module the icon even partly covers is skipped. For a 224-point
			// QR, a 40-point icon and 10.67-point modules: min = floor(184 / 10.67 / 2) = 8, max =
			// ceil(264 / 10.67 / 2) = 13. RectInt.Contains excludes max, so modules 8 to 12 are
			// left blank.
			RectInt qrIconRectQrBits = new RectInt
			{
				min = Vector2Int.FloorToInt((qrRect.size - iconRect.size) / qrBitSize / 2),
				max = Vector2Int.CeilToInt((qrRect.size + iconRect.size) / qrBitSize / 2),
			};

			var markups = new List<VectorDocumentProcessor.MarkupData>();
			int lineCount = qrBitsData.Count - 2 * QrCodesHelper.QrBorder;
			for (int y = 0; y < lineCount; y++)
			{
				BitArray journalItem = qrBitsData[y + QrCodesHelper.QrBorder];
				int rectDrawStartX = 0;
				// Start column of the open run of dark modules. int.MaxValue means no run is open.
				int laId = int.MaxValue;
				
				int itemWidth = journalItem.Count - 2 * QrCodesHelper.QrBorder;
				// x runs one past the last module. That extra step counts as a light module, so a
				// run that reaches the right edge still gets closed and drawn.
				for (int x = 0; x <= itemWidth; x++)
				{
					bool isQrBitOk = x < itemWidth && !qrIconRectQrBits.Contains(new Vector2Int(x, y)) && journalItem[x + QrCodesHelper.QrBorder];
					if (isQrBitOk)
					{
						if (laId > x)
						{
							laId = x;
						}
					}
					else
					{
						// Closes the run: one rectangle from column laId spanning laCount modules,
						// one module tall, at row y below the QR top.
						if (laId < x)
						{
							int laCount = x - laId;
							
							var totalRectPos = new Vector2(laId, y);
							totalRectPos.Scale(qrBitSize);
							var totalRectSize = new Vector2(laCount, 1);
							totalRectSize.Scale(qrBitSize);
							VectorDocumentProcessor.MarkupData totalRect = GenerateSingleQrBitRectangle(new Rect(qrRect.position + totalRectPos, totalRectSize), pdfSpace);
							markups.Add(totalRect);
							
							laId = int.MaxValue;
						}
					
						if (x == itemWidth)
						{
							break; 
						}
					}
				}
			}
			
			// The icon is appended after all modules, in the gap left by skipping the covered
			// modules.
			VectorDocumentProcessor.MarkupData iconMarkup = aux.MarkupHelper.GetArbitraryShapeVector(icon, pdfSpace.TransformToMarkupCoordinatePoints(iconRect.position, iconRect.size.y), iconAdtScale, false, OpacityTypeEnum.Opacity100, default, out _);
			markups.Add(iconMarkup);

			return markups;
		}

		/// <summary>
		/// One filled black rectangle with a black stroke. The centre is moved into markup
		/// coordinates and the size is scaled to units.
		/// </summary>
		private static VectorDocumentProcessor.MarkupData GenerateSingleQrBitRectangle(Rect qrBitRect, PdfSpace pdfSpace)
		{
			Vector2 qrBitCenterUnits = pdfSpace.TransformToMarkupsCoordinateUnits(qrBitRect.center);
			Vector2 qrBitSizeUnits = pdfSpace.ToUnits(qrBitRect.size);
			RectMarkupData singleQrBitShape = new RectMarkupData(eRectType.RECT, qrBitCenterUnits, qrBitSizeUnits)
			{
				eFillColor = ColorTypeEnum.Black,
				eOpacity = OpacityTypeEnum.Opacity100,
				eStrokeColor = ColorTypeEnum.Black,
				eStrokeType = LineTypeEnum.Type1,
			};
			VectorDocumentProcessor.MarkupData singleQrBitRect = default;
			singleQrBitShape.UpdateRenderData(ref singleQrBitRect);
			return singleQrBitRect;
		}
		
		/// <summary>
		/// Null or whitespace text returns no markups and zero extents. Otherwise the text is
		/// measured in a box of the requested size, with the given wrap and trim modes. The
		/// requested rect is given by its top-left in points. The box centre is placed half a width
		/// right of that point and half the measured height below it in markup units.
		/// </summary>
		private static IReadOnlyList<VectorDocumentProcessor.MarkupData> CreateText(string text, float fontSizePoints, TextStyleEnum style, Rect rectPoints, PdfSpace pdfCoords, out Vector2 resultTextExtentsPoints, 
			TextAlignmentEnum textAlignment = TextAlignmentEnum.Left, VectorDocumentProcessor.TextWrapMode wrapMode = VectorDocumentProcessor.TextWrapMode.WrapInfinit, VectorDocumentProcessor.TextTrimMode trimMode = VectorDocumentProcessor.TextTrimMode.None)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				resultTextExtentsPoints = default;
				return System.Array.Empty<VectorDocumentProcessor.MarkupData>();
			}
			
			VectorDocumentProcessor.TextStyle vectorStyle = TextStyleToVectorStyle(style);
			float fontSizeUnits = pdfCoords.ToUnits(fontSizePoints);
			Vector2 rectUnits = pdfCoords.ToUnits(rectPoints.size);
			(float textWidthUnits, float textHeightUnits) = VectorDocumentProcessor.GetTextExtents(text, fontSizeUnits, vectorStyle, wrapMode, trimMode, rectUnits.x, rectUnits.y);
			
			// The box is shrunk to the measured text height, so the drawn box fits the text rather
			// than the requested rect. Its top stays at the requested position.
			rectUnits.y = textHeightUnits;
			
			Vector2 positionUnits = pdfCoords.TransformToMarkupsCoordinateUnits(rectPoints.position);
			
			positionUnits.x += 0.5f * rectUnits.x;
			positionUnits.y -= 0.5f * rectUnits.y;
			// A white fill with OpacityTypeEnum.None behind black text.
			TextBoxZeroMarginsData textLayout = new TextBoxZeroMarginsData(positionUnits, rectUnits)
			{
				eOpacity = OpacityTypeEnum.None,
				eFillColor = ColorTypeEnum.White,
				eTextColor = ColorTypeEnum.Black,
				eStrokeType = LineTypeEnum.Type1,
				textAlignment = textAlignment,
				textSize = fontSizeUnits,
				textStyle = style,
				text = text,
				WrapMode = wrapMode,
				TrimMode = trimMode
			};

			// The measured extents are returned in points. Callers use the height to advance
			// currentY and the width to advance x on sticker lines.
			resultTextExtentsPoints = pdfCoords.ToPoints(new Vector2(textWidthUnits, textHeightUnits));
			
			return textLayout.GetRenderData();
		}

		/// <summary>
		/// A filled black rectangle centred on the given rect. BuildFieldDivider calls it with zero
		/// height, LineTypeEnum.None and OpacityTypeEnum.None.
		/// </summary>
		private static IReadOnlyList<VectorDocumentProcessor.MarkupData> CreateDivider(Rect rectPoints, PdfSpace pdfCoords, LineTypeEnum type, OpacityTypeEnum opacityTypeEnum = OpacityTypeEnum.Opacity100)
		{
			Vector2 positionUnits = pdfCoords.TransformToMarkupsCoordinateUnits(rectPoints.center);
			Vector2 sizeUnits = pdfCoords.ToUnits(rectPoints.size);
			RectMarkupData divider = new RectMarkupData(eRectType.RECT, positionUnits, sizeUnits)
			{
				eOpacity = opacityTypeEnum,
				eFillColor = ColorTypeEnum.Black,
				eStrokeColor = ColorTypeEnum.Black,
				eStrokeType = type
			};
			
			return divider.GetRenderData();
		}

		/// <summary>
		/// Conditional("DEBUG") removes calls to this method unless DEBUG is defined. This overload
		/// draws a 2 × 2 point light-green marker at a page-point position.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DrawDebugDotPoints(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, Vector2 position)
		{
			DrawDebugDotPoints(pdfSpace, markups, position, new Vector2(2, 2), ColorTypeEnum.LightGreen);
		}
		
		/// <summary>
		/// Converts a page-point position and size to markup units before drawing.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DrawDebugDotPoints(PdfSpace pdfSpace, List<VectorDocumentProcessor.MarkupData> markups, Vector2 position, Vector2 size, ColorTypeEnum color)
		{
			Vector2 positionUnits = pdfSpace.TransformToMarkupsCoordinateUnits(position);
			Vector2 sizeUnits = pdfSpace.ToUnits(size);
			DrawDebugDotUnits(markups, positionUnits, sizeUnits, color);
		}
		
		/// <summary>
		/// Appends one filled, stroked rectangle already in markup units, in the given colour.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DrawDebugDotUnits(List<VectorDocumentProcessor.MarkupData> markups, Vector2 position, Vector2 size, ColorTypeEnum color)
		{
			markups.AddRange(new RectMarkupData(eRectType.RECT, position, size)
			{
				eFillColor = color,
				eOpacity = OpacityTypeEnum.Opacity100,
				eStrokeColor = color,
				eStrokeType = LineTypeEnum.Type1
			}.GetRenderData());
		}
	}
}
