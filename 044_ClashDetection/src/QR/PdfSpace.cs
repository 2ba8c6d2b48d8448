/*
 * Converts between PDF page measures for the A4 and sticker QR layouts. The static constants turn
 * centimeters into PDF points at 72 points per inch, about 28.35 points per cm, and subtract fixed
 * paddings. An instance works with one page size and a unit system in which the page width is 1.
 * It also flips y so that positions can be written as markups measured from the top.
 */
using UnityEngine;

namespace QR {
    public class PdfSpace {
        /// <summary>
        /// Centimeters per inch; CmToPointsMul divides 72 points by this value.
        /// </summary>
        public const float Inch = 2.54f;
        public const float Dpi = 72;
        public const float CmToPointsMul = 72 / Inch;

        // -------- A4 --------
        public const float A4WidthCm = 21;
        public const float A4HeightCm = 29.7f;

        public const float A4WidthUnits = 1;
        /// <summary>
        /// Units are measured in page widths: the page is 1 wide and 29.7 / 21 ≈ 1.414 tall.
        /// </summary>
        public const float A4HeightUnits = A4HeightCm / A4WidthCm;

        /// <summary>
        /// 21 cm ≈ 595.3 points and 29.7 cm ≈ 841.9 points.
        /// </summary>
        public const float A4WidthPoints = A4WidthCm * CmToPointsMul;
        public const float A4HeightPoints = A4HeightCm * CmToPointsMul;

        /// <summary>
        /// The paddings are declared below, which works because the order of constants does not
        /// matter in C#. With 50 points on each side and 26 at top and bottom, the padded A4 area
        /// is about 495.3 × 789.9 points.
        /// </summary>
        public const float A4WidthPointsLeftPadded = A4WidthPoints - A4PaddingLeftPoints;
        public const float A4HeightPointsTopPadded = A4HeightPoints - A4PaddingTopPoints;
        public const float A4WidthPointsPadded = A4WidthPointsLeftPadded - A4PaddingRightPoints;
        public const float A4HeightPointsPadded = A4HeightPointsTopPadded - A4PaddingBottomPoints;

        public const float A4AspectRatio = A4WidthPoints / A4HeightPoints;

        public const float A4PaddingTopPoints = 26;
        public const float A4PaddingBottomPoints = 26;
        public const float A4PaddingLeftPoints = 50;
        public const float A4PaddingRightPoints = 50;

        public static readonly Vector2 A4ExtentsUnits = new Vector2(A4WidthUnits, A4HeightUnits);
        public static readonly Vector2 A4ExtentsPoints = new Vector2(A4WidthPoints, A4HeightPoints);
        /// <summary>
        /// Dividing points by 72 gives inches, about 8.27 × 11.69.
        /// </summary>
        public static readonly Vector2 A4ExtentsInches = A4ExtentsPoints / Dpi;
        public static readonly Vector2 A4ExtentsPointsTopLeftPadded =
            new Vector2(A4WidthPointsLeftPadded, A4HeightPointsTopPadded);
        public static readonly Vector2 A4ExtentsPointPadded = new Vector2(A4WidthPointsPadded, A4HeightPointsPadded);

        // -------- Sticker --------
        public const float StickerWidthCm = 21;
        public const float StickerHeightCm = 21;

        public const float StickerWidthUnits = 1;
        public const float StickerHeightUnits = 1;

        /// <summary>
        /// The sticker is a 21 cm square, about 595.3 points per side. With 24-point side padding
        /// and 30-point top and bottom padding, the usable area is about 547.3 × 535.3 points.
        /// </summary>
        public const float StickerWidthPoints = StickerWidthCm * CmToPointsMul;
        public const float StickerHeightPoints = StickerHeightCm * CmToPointsMul;

        public const float StickerWidthPointsLeftPadded =
            StickerWidthPoints - StickerPaddingLeftPoints;
        public const float StickerHeightPointsTopPadded
            = StickerHeightPoints - StickerPaddingTopPoints;
        public const float StickerWidthPointsPadded = StickerWidthPointsLeftPadded -
                                                      StickerPaddingRightPoints;

        public const float StickerHeightPointsPadded = StickerHeightPointsTopPadded -
                                                       StickerPaddingBottomPoints;

        public const float StickerAspectRatio = 1;

        public const float StickerPaddingTopPoints = 30;
        public const float StickerPaddingBottomPoints = 30;
        public const float StickerPaddingLeftPoints = 24;
        public const float StickerPaddingRightPoints = 24;

        public static readonly Vector2 StickerExtentsPoints = new Vector2(StickerWidthPoints, StickerHeightPoints);
        public static readonly Vector2 StickerExtentsInches = StickerExtentsPoints / Dpi;
        public static readonly Vector2 StickerExtentsPointsTopLeftPadded =
            new Vector2(StickerWidthPointsLeftPadded, StickerHeightPointsTopPadded);

        public static readonly Vector2 StickerExtentsPointPadded = new Vector2(StickerWidthPointsPadded, StickerHeightPointsPadded);

        // -------- Instance --------

        public readonly Vector2 pageExtentsPoints;
        public readonly Vector2 pageExtentsUnits;

        /// <summary>
        /// The unit extents keep the width at 1 and scale the height by the page's aspect, so A4
        /// points give (1, ≈1.414).
        /// </summary>
        public PdfSpace(Vector2 pageExtentsPts) {
            pageExtentsPoints = pageExtentsPts;
            pageExtentsUnits = new Vector2(1, pageExtentsPts.y / pageExtentsPts.x);
        }

        /// <summary>
        /// Both axes scale by the page width in points, so units stay square: on A4, (0.5, 0.5)
        /// becomes about (297.6, 297.6) points.
        /// </summary>
        public Vector2 ToPoints(Vector2 units) {
            return units * pageExtentsPoints.x;
        }

        public Vector2 ToUnits(Vector2 points) {
            return points / pageExtentsPoints.x;
        }

        public float ToUnits(float points) {
            return points / pageExtentsPoints.x;
        }

        /// <summary>
        /// Example on A4: y = 100 with no extra offset becomes 841.9 − 100 = 741.9.
        /// additionalYOffset is subtracted after the flip and reduces the result further.
        /// </summary>
        public Vector2 TransformToMarkupCoordinatePoints(Vector2 points, float additionalYOffset = 0.0f) {
            // PDF uses a coordinate system with the origin in the top left corner.
            // The y axis is pointing downwards and the x axis is pointing to the right.
            // The openGL coordinate system origin is in the bottom left.
            // The y axis is pointing upwards and the x axis is pointing to the right.
            // We have to transform the coordinates to the PDF coordinate system to work with pdfview-rect markups.
            points.y = pageExtentsPoints.y - points.y - additionalYOffset;
            return points;
        }

        /// <summary>
        /// Flips first, then divides by the page width, so the result is in page-width units
        /// measured from the top.
        /// </summary>
        public Vector2 TransformToMarkupsCoordinateUnits(Vector2 points) {
            points = TransformToMarkupCoordinatePoints(points);
            return ToUnits(points);
        }
    }
}
