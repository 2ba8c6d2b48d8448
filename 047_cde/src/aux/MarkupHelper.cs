/*
 * Gathers static helpers for 2D markups. Pin structs carry an issue pin's size, visibility and
 * optional stamp onto a vim.Marker. Converters map integer codes and vim types to markup enums.
 * Other helpers turn raw markups into render data or saved vim markups, build history entries, and
 * do plane geometry. For a 2D issue, ExtractDataFor2DIssue finds the pin among the sheet markups
 * and GenerateFullData attaches its list index. GetApplyData then gives an IIssuePinUpdateData
 * whose ApplyTo writes the pin onto the marker and into the shared current settings. The history
 * methods only build entries; the IHistorySaver supplies the view and index each entry gets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using markup;
using markup.create;
using UnityEngine;
using vim;
using static VectorDocumentProcessor;
using Marker = vim.Marker;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace aux
{
   
    public static class MarkupHelper
    {
        /// <summary>
        /// Settings of a regular (non-stamp) issue pin, ready to be written onto a marker. It is
        /// produced by RegularIssueFullPinData.GetApplyData. Its scale, index and visibility are
        /// set once in the constructor.
        /// </summary>
        public struct RegularIssueApplyData : IIssuePinUpdateData
        {
            public float scale { get; private set; }
            public int index { get; private set; }
            public bool IsPin2dVisible { get; private set; }
            
            public RegularIssueApplyData (float scale, int index, bool IsPin2dVisible)
            {
                this.scale = scale;
                this.index = index;
                this.IsPin2dVisible = IsPin2dVisible;
            }

            /// <summary>
            /// Does nothing unless is2d is true. In the 2D case it sets the marker's pin data and
            /// also writes the scale and visibility into SettingsServiceBase's current settings, so
            /// the shared settings change on every 2D apply.
            /// </summary>
            public void ApplyTo(vim.Marker markerData, bool is2d)
            {
                if (is2d)
                {
                    MarkersHelperShared.SetPinData(markerData, IsPin2dVisible, scale, index);
                    SettingsServiceBase.Instance.CurrentSettings.RegularIssuePinSize = scale;
                    SettingsServiceBase.Instance.CurrentSettings.IsRegularIssuePin2DVisibleOnCreation = IsPin2dVisible;
                }
            }

            /// <summary>
            /// A regular pin has no stamp, so this always reports false with a null abbreviation
            /// and a zero color; callers must check the return value before using the outputs.
            /// </summary>
            bool IIssuePinUpdateData.TryGetStampData(out string abr, out vim.ColorTypeEnum color)
            {
                abr = null;
                color = 0;
                return false;
            }
        }

        /// <summary>
        /// Settings of a stamp issue pin: the regular pin fields plus a stamp color and
        /// abbreviation. It is produced by StampIssueFullPinData.GetApplyData.
        /// </summary>
        public struct StampIssueApplyData : IIssuePinUpdateData
        {
            public float scale { get; private set; }
            public ColorTypeEnum color { get; private set; }
            public string abr { get; private set; }
            public int index { get; private set; }
            public bool IsPin2dVisible { get; private set; }

            /// <summary>
            /// Parameter order differs from RegularIssueApplyData (here visibility comes before
            /// index), so positional calls must follow this signature exactly.
            /// </summary>
            public StampIssueApplyData(float scale, ColorTypeEnum color, string abr, bool IsPin2dVisible, int index) : this()
            {
                this.scale = scale;
                this.color = color;
                this.abr = abr;
                this.index = index;
                this.IsPin2dVisible = IsPin2dVisible;
            }

            /// <summary>
            /// Unlike the regular variant, the stamp color and abbreviation are written to the
            /// marker even when is2d is false. Pin data and the stored StampSize are written only
            /// in the 2D case, and visibility is not copied into settings here.
            /// </summary>
            public void ApplyTo(vim.Marker markerData, bool is2d)
            {
                // The enum is stored on the marker as its underlying int.
                markerData.StampColor = (int)color;
                markerData.StampAbbr = abr;
                if (is2d)
                {
                    MarkersHelperShared.SetPinData(markerData, IsPin2dVisible, scale, index);
                    SettingsServiceBase.Instance.CurrentSettings.StampSize = scale;
                }
            }

            /// <summary>
            /// Always succeeds and hands back this pin's abbreviation and color.
            /// </summary>
            public bool TryGetStampData(out string abr, out ColorTypeEnum color)
            {
                abr = this.abr;
                color = this.color;
                return true;
            }
        }

        /// <summary>
        /// Pairs stamp pin data with the index of the markup it came from in the sheet list, as
        /// produced by StampPinData.GenerateFullData.
        /// </summary>
        public struct StampIssueFullPinData : IIssuePinDataWithIndex
        {
            public StampPinData part { get; private set; }
            public int index { get; private set; }

            /// <summary>
            /// Explicit interface member: the position is read through to the wrapped StampPinData
            /// instead of being stored twice.
            /// </summary>
            Vector2 IIssuePinDataWithIndex.pos => part.pos;

            public StampIssueFullPinData(StampPinData part, int index)
            {
                this.part = part;
                this.index = index;
            }

            /// <summary>
            /// Copies the wrapped data plus the index into an apply struct; the pin's visible flag
            /// becomes IsPin2dVisible.
            /// </summary>
            public IIssuePinUpdateData GetApplyData()
            {
                return new StampIssueApplyData(part.scale, part.color, part.abr, part.visible, index);
            }
        }

        /// <summary>
        /// Stamp pin values as read from a markup, before its position in the sheet list is known.
        /// </summary>
        public struct StampPinData : IIssuePinDataWithoutIndex
        {
            public Vector2 pos { get; private set; }
            public float scale { get; private set; }
            public ColorTypeEnum color { get; private set; }
            public string abr { get; private set; }
            public bool visible { get; private set; }

            public StampPinData(Vector2 pos, float scale, ColorTypeEnum color, string abr, bool visible)
            {
                this.pos = pos;
                this.scale = scale;
                this.color = color;
                this.abr = abr;
                this.visible = visible;
            }

            /// <summary>
            /// Reachable only through the IIssuePinDataWithoutIndex interface;
            /// ExtractDataFor2DIssue calls it with the markup's index in the sheet list.
            /// </summary>
            IIssuePinDataWithIndex IIssuePinDataWithoutIndex.GenerateFullData(int index)
            {
                return new StampIssueFullPinData(this, index);
            }
        }

        /// <summary>
        /// Regular-pin counterpart of StampIssueFullPinData: the pin values plus their list index.
        /// </summary>
        public struct RegularIssueFullPinData : IIssuePinDataWithIndex
        {
            public RegularIssuePinData part { get; private set; }
            public int index { get; private set; }

            Vector2 IIssuePinDataWithIndex.pos => part.pos;

            public RegularIssueFullPinData(RegularIssuePinData part, int index)
            {
                this.part = part;
                this.index = index;
            }

            /// <summary>
            /// Only scale, index and visibility carry over; the position is not part of the apply
            /// data.
            /// </summary>
            public IIssuePinUpdateData GetApplyData()
            {
                return new RegularIssueApplyData(part.scale, index, part.visible);
            }
        }

        /// <summary>
        /// Regular pin values as read from a markup, before its list index is known.
        /// </summary>
        public struct RegularIssuePinData : IIssuePinDataWithoutIndex
        {
            public Vector2 pos { get; private set; }
            public float scale { get; private set; }
            public bool visible { get; private set; }

            public RegularIssuePinData(Vector2 pos, float scale, bool visible)
            {
                this.pos = pos;
                this.scale = scale;
                this.visible = visible;
            }

            IIssuePinDataWithIndex IIssuePinDataWithoutIndex.GenerateFullData(int index)
            {
                return new RegularIssueFullPinData(this, index);
            }
        }

        /// <summary>
        /// A pin with a known list index: its position, and a way to turn it into data that can be
        /// applied to a marker.
        /// </summary>
        public interface IIssuePinDataWithIndex
        {
            Vector2 pos { get; }
            int index { get; }

            IIssuePinUpdateData GetApplyData();
        }

        /// <summary>
        /// Data applied to a vim.Marker. TryGetStampData tells stamp pins (true) from regular pins
        /// (false).
        /// </summary>
        public interface IIssuePinUpdateData
        {
            bool IsPin2dVisible { get; }
            void ApplyTo(vim.Marker markerData, bool is2d);
            bool TryGetStampData(out string abr, out ColorTypeEnum color);
        }

        /// <summary>
        /// A pin read from a markup that still needs its list index; GenerateFullData binds that
        /// index.
        /// </summary>
        public interface IIssuePinDataWithoutIndex
        {
            IIssuePinDataWithIndex GenerateFullData(int index);
        }

        #region markup shared settings
        /// <summary>
        /// Bounds shared by markup editing code; of these, only the pin-size pair is used by code
        /// in this class, through ClampPinSize.
        /// </summary>
        public const float MAX_ARROW_SIZE = 5;
        public const float MIN_ARROW_SIZE = 0.1f;
        
        public const float MIN_THICKNESS_MULTIPLIER = 0.2f;
        
        public const float MIN_PIN_SIZE = 0.15f;
        public const float MAX_PIN_SIZE = 1.5f;

        public const float DEFAULT_REGULAR_PIN_SIZE_ON_SHEET = 0.75f;
        public const float DEFAULT_STAMP_PIN_SIZE_ON_SHEET = 0.75f;

        /// <summary>
        /// Keeps a pin size within MIN_PIN_SIZE..MAX_PIN_SIZE, e.g. 2 becomes 1.5 and 0.1 becomes
        /// 0.15.
        /// </summary>
        public static float ClampPinSize(float value)
        {
            return Mathf.Clamp(value, MIN_PIN_SIZE, MAX_PIN_SIZE);
        }
        
        public const float pixel2points = 0.75f;
        #endregion

        public static int lastMarkupId = 0;

        /// <summary>
        /// Used as both the stroke and fill color of pin shapes built by CreatePinShape.
        /// </summary>
        private const ColorTypeEnum PinColor = (ColorTypeEnum)7;

        /// <summary>
        /// Pin outline with 15 vertices in unscaled units, with the first vertex at the origin.
        /// GetPinVerts copies it, scales it and places it; the array itself is never modified.
        /// </summary>
        private static Vector2[] pinVerts = new Vector2[]
        {
            new Vector2(0f, 0f),
            new Vector2(-5f, 5f),
            new Vector2(-14f, 5f),
            new Vector2(-16f, 6f),
            new Vector2(-17f, 8f),
            new Vector2(-17f, 27f),
            new Vector2(-16f, 29f),
            new Vector2(-14f, 30f),
            new Vector2(14f, 30f),
            new Vector2(16f, 29f),
            new Vector2(17f, 27f),
            new Vector2(17f, 8f),
            new Vector2(16f, 6f),
            new Vector2(14f, 5f),
            new Vector2(5f, 5f)
        };
        
        /// <summary>
        /// Flattens every raw markup's render data into one list in input order. A null list gives
        /// an empty result.
        /// </summary>
        public static List<MarkupData> ConvertRawToVector(List<IRawData> rawMarkups)
        {
            var res = new List<MarkupData>();
            if (rawMarkups == null)
            {
                return res;
            }

            foreach (var rawData in rawMarkups)
            {
                // A raw markup that yields no drawable, or a drawable with null or empty render
                // data, adds nothing and does not stop the loop.
                var drwMarkup = rawData.GetDrawbleMarkup();
                var data = drwMarkup?.GetRenderData();
                if (data != null && data.Any())
                {
                    res.AddRange(data);
                }
            }

            return res;
        }

        /// <summary>
        /// Unpacks the pack for the given extents, then converts it the same way as
        /// ConvertRawToVector.
        /// </summary>
        public static List<MarkupData> UnpackVector(IMarkupsPack rawpack, Vector2 extents)
        {
            return ConvertRawToVector(rawpack.Unpack(extents));
        }

        #region INTERACTIONS
        /// <summary>
        /// Grows or shrinks the thickness in proportion to its current value: 2 with speed 0.5 over
        /// time 0.1 gives 2 + 2 * 0.05 = 2.1. A negative speed shrinks it. No min or max is applied
        /// here, so callers must clamp.
        /// </summary>
        public static float ChangeThickness(float curThickness, float speed, float time)
        {
            return curThickness + curThickness * speed * time;
        }

        /// <summary>
        /// Same proportional rule as ChangeThickness, applied to the arrow size; MIN_ARROW_SIZE and
        /// MAX_ARROW_SIZE are not applied here.
        /// </summary>
        public static float ChangeArrowSize(float curSize, float speed, float time)
        {
            return curSize + curSize * speed * time;
        }

        /// <summary>
        /// The point must already be in the markup's local space; markups that cannot edit text
        /// never count as hit.
        /// </summary>
        public static bool IsMouseOverText(IEditableMarkup markup, Vector2 mouseTransformed)
        {
            return markup.CanEditText && markup.IsClickedOnText(mouseTransformed);
        }

        public static bool IsMouseOver(IEditableMarkup markup, Vector2 mouseTransformed)
        {
            return markup.IsClicked(mouseTransformed);
        }

        #region Extensions
        /// <summary>
        /// Turns the screen point into local space once, then asks the context for the front-most
        /// markup whose shape contains that point.
        /// </summary>
        public static IEditableMarkup GetMarkupUnderMouse<T>(T context, Vector2 mouse) where T : IMarkupMouseTransformer, IGetFrontMarkup<IEditableMarkup>
        {
            var mouseTransformed = context.TransformPointToLocal(mouse);
            return context.GetFrontMarkupByCondition(m => IsMouseOver(m, mouseTransformed));
        }

        /// <summary>
        /// The selected markup is checked first, so its text wins over any markup drawn in front of
        /// it. Only when it is absent or missed does the front-most text hit decide.
        /// </summary>
        public static IEditableMarkup GetTextMarkupUnderMouseFirstSelected<T>(T context, IEditableMarkup selectedMarkup, Vector2 mouse) where T : IMarkupMouseTransformer, IGetFrontMarkup<IEditableMarkup>
        {
            var mouseTransformed = context.TransformPointToLocal(mouse);

            if (selectedMarkup != null && IsMouseOverText(selectedMarkup, mouseTransformed))
            {
               
                return selectedMarkup;
            }
            
            return context.GetFrontMarkupByCondition(m => IsMouseOverText(m, mouseTransformed));
        }
        
        /// <summary>
        /// Overload for several selected markups: the first one in enumeration order whose text is
        /// hit wins, before any front-most search.
        /// </summary>
        public static IEditableMarkup GetTextMarkupUnderMouseFirstSelected<T>(T context, IEnumerable<IEditableMarkup> markups, Vector2 mouse) where T : IMarkupMouseTransformer, IGetFrontMarkup<IEditableMarkup>
        {
            var mouseTransformed = context.TransformPointToLocal(mouse);

            if (markups.Any())
            {
                foreach (var markup in markups)
                {
                    if (IsMouseOverText(markup, mouseTransformed))
                    {
                        return markup;
                    }
                }
            }
            
            // Falls back to the front-most text hit when no selected markup matched, including
            // when the collection is empty.
            return context.GetFrontMarkupByCondition(m => IsMouseOverText(m, mouseTransformed));
        }
        #endregion
        #endregion

        /// <summary>
        /// Returns the enum value only when the int matches a defined member; any other int gives
        /// the supplied default, which is Blue when omitted.
        /// </summary>
        public static ColorTypeEnum Convert2ColorEnum(int color,
            ColorTypeEnum defaulValue = ColorTypeEnum.Blue)
        {
            if (Enum.IsDefined(typeof(ColorTypeEnum), color))
            {
                return (ColorTypeEnum)color;
            }
            else
            {
                return defaulValue;
            }
        }
        
        /// <summary>
        /// Undefined ints map to ArrowheadTypeEnum.None.
        /// </summary>
        public static ArrowheadTypeEnum Convert2ArrowEnum(int arrow)
        {
            if (Enum.IsDefined(typeof(ArrowheadTypeEnum), arrow))
            {
                return (ArrowheadTypeEnum)arrow;
            }
            else
            {
                return ArrowheadTypeEnum.None;
            }
        }

        /// <summary>
        /// Undefined ints map to OpacityTypeEnum.None.
        /// </summary>
        public static OpacityTypeEnum Convert2OpacityEnumFromInt(int opacity)
        {
            if (Enum.IsDefined(typeof(OpacityTypeEnum), opacity))
            {
                return (OpacityTypeEnum)opacity;
            }
            else
            {
                return OpacityTypeEnum.None;
            }
        }

        /// <summary>
        /// Clamps the fraction to 0..1, scales it by 10 and rounds up. For example, 0.35 gives 4
        /// and 0.31 gives 3.1, which also becomes 4. That integer is then looked up as an enum
        /// value, and None is used if no member has it.
        /// </summary>
        public static OpacityTypeEnum Convert2OpacityEnum(float opacity)
        {
            int num = Mathf.CeilToInt(10.0f * Mathf.Clamp01(opacity));
            if (Enum.IsDefined(typeof(OpacityTypeEnum), num))
            {
                return (OpacityTypeEnum)num;
            }
            else
            {
                return OpacityTypeEnum.None;
            }
        }
        
        /// <summary>
        /// Fraction used for each opacity level. GetArbitraryShapeVector indexes this table
        /// directly, so an opacity value without an entry throws KeyNotFoundException there.
        /// </summary>
        public static Dictionary<OpacityTypeEnum, float> opacityValues = new Dictionary<OpacityTypeEnum, float>
        {
            {OpacityTypeEnum.None, 0.0f},
            {OpacityTypeEnum.Opacity10, 0.1f},
            {OpacityTypeEnum.Opacity20, 0.2f},
            {OpacityTypeEnum.Opacity30, 0.3f},
            {OpacityTypeEnum.Opacity40, 0.4f},
            {OpacityTypeEnum.Opacity50, 0.5f},
            {OpacityTypeEnum.Opacity60, 0.6f},
            {OpacityTypeEnum.Opacity70, 0.7f},
            {OpacityTypeEnum.Opacity80, 0.8f},
            {OpacityTypeEnum.Opacity90, 0.9f},
            {OpacityTypeEnum.Opacity100, 1.0f}
        };
        
        /// <summary>
        /// Undefined ints fall back to LineTypeEnum.Type1.
        /// </summary>
        public static LineTypeEnum Convert2StrokeEnum(int stroke)
        {
            if (Enum.IsDefined(typeof(LineTypeEnum), stroke))
            {
                return (LineTypeEnum)stroke;
            }
            else
            {
                return LineTypeEnum.Type1;
            }
        }
        
        /// <summary>
        /// Undefined ints fall back to TextAlignmentEnum.Left.
        /// </summary>
        public static TextAlignmentEnum Convert2AlignmentEnum(int alignment)
        {
            if (Enum.IsDefined(typeof(TextAlignmentEnum), alignment))
            {
                return (TextAlignmentEnum)alignment;
            }
            else
            {
                return TextAlignmentEnum.Left;
            }
        }
        
        /// <summary>
        /// Maps the vim alignment to the markup enum one-to-one for Left, Center and Right.
        /// </summary>
        public static TextAlignmentEnum Convert2AlignmentEnum(Marker.MarkupAlignment alignment)
        {
            switch(alignment)
            {
                case Marker.MarkupAlignment.Left:
                    return TextAlignmentEnum.Left;
                case Marker.MarkupAlignment.Center:
                    return TextAlignmentEnum.Center;
                case Marker.MarkupAlignment.Right:
                    return TextAlignmentEnum.Right;
                // Any other vim alignment value is shown as left-aligned.
                default:
                    return TextAlignmentEnum.Left;
            }
        }
        
        /// <summary>
        /// Inverse of the previous mapping; unknown markup alignments become Left.
        /// </summary>
        public static Marker.MarkupAlignment Convert2VimAlignmentEnum(TextAlignmentEnum alignment)
        {
            switch(alignment)
            {
                case TextAlignmentEnum.Left:
                    return Marker.MarkupAlignment.Left;
                case TextAlignmentEnum.Center:
                    return Marker.MarkupAlignment.Center;
                case TextAlignmentEnum.Right:
                    return Marker.MarkupAlignment.Right;
                default:
                    return Marker.MarkupAlignment.Left;
            }
        }
        
        /// <summary>
        /// Only y is rescaled, by height/width. On a 200x100 sheet, (0.5, 0.4) becomes (0.5, 0.2).
        /// Width and height must be nonzero for a finite result.
        /// </summary>
        public static Vector2 ConvertIssue2MarkupPos(Vector2 pos, Vector2 sheetSize)
        {
	        return new Vector2(pos.x, pos.y * (sheetSize.y / sheetSize.x));
        }
        
        /// <summary>
        /// Inverse of ConvertIssue2MarkupPos: y is multiplied by width/height, so (0.5, 0.2) on a
        /// 200x100 sheet returns to (0.5, 0.4).
        /// </summary>
        public static Vector2 ConvertMarkup2IssuePos(Vector2 pos, Vector2 sheetSize)
        {
	        return new Vector2(pos.x, pos.y * (sheetSize.x / sheetSize.y));
        }
        
        /// <summary>
        /// Converts non-pin markups into vim markups for saving with an issue. Each raw markup may
        /// add several entries, in list order, and a null list gives an empty result.
        /// </summary>
        public static List<Marker.Markup> ConvertMarkupsForIssueSave(List<IRawData> markups)
        {
	        List<Marker.Markup> res = new List<Marker.Markup>();
	        if (markups != null)
	        {
		        for (int i = 0; i < markups.Count; i++)
		        {
			        var data = markups[i];
					       
			        // A 2D pin is not expected here; it is logged as an error and skipped so that
			        // the rest still convert.
			        if (data.IsIssue2DPin() != null)
			        {
				        Debug.LogError("pin appears in regular markup set");
				        continue;
			        }
					       
                    var converted = data.GetVimMarkupDataForIssueSave();
                    
                    foreach(var con in converted)
                    {
	                    res.Add(con);
                    }
		        }
	        }

	        return res;
        }
        
        /// <summary>
        /// Splits the sheet markups into saved vim markups and the issue's 2D pin. The pin is bound
        /// to its index in sheetMarkups; the others are converted in order. Image markups are
        /// appended after the sheet ones, and only when a pin was found; with no pin, pinData stays
        /// null and the image list is ignored.
        /// </summary>
        public static void ExtractDataFor2DIssue(List<IRawData> sheetMarkups, List<IRawData> imageMarkups, out List<Marker.Markup> result, out IIssuePinDataWithIndex pinData)
        {
	        result = new List<Marker.Markup>();
	        pinData = null;
	        
	        if (sheetMarkups != null)
	        {
		        for (int i = 0; i < sheetMarkups.Count; i++)
		        {
			        var data = sheetMarkups[i];
					       
			        var pin2dData = data.IsIssue2DPin();
			        if (pin2dData != null)
			        {
				        // If several pins appear, each one overwrites the previous, so the last
				        // pin in the list and its index are kept.
				        pinData = pin2dData.GenerateFullData(i);
                        continue;
			        }
					       
                    var converted = data.GetVimMarkupDataForIssueSave();
                    
                    foreach(var con in converted)
                    {
	                    result.Add(con);
                    }
		        }
	        }

	        if (pinData != null && imageMarkups != null)
	        {
		        result.AddRange(ConvertMarkupsForIssueSave(imageMarkups));
	        }
        }
        
        #region MUPS TO RENDER
        /// <summary>
        /// Builds PdfPath render data for a shape. Left/top are the given position, and width and
        /// height both carry the scale factor rather than a size. The shape's own stroke and fill
        /// alpha are scaled by the opacity level. The real scaled extent is returned separately
        /// through bounds.
        /// </summary>
        public static MarkupData GetArbitraryShapeVector(Shape shape, Vector2 positionInPoints, float scale, bool overrideFillColor, OpacityTypeEnum eOpacity, Color fillColor, out Rect bounds)
        {
            MarkupData data = new MarkupData() { markupType = EMarkupType.PdfPath };

            PathObject desc = shape.Desc;
            data.left = positionInPoints.x;
            data.top = positionInPoints.y;
            data.width = scale;
            data.height = scale;
            
            // eOpacity must be a key of opacityValues, otherwise the lookup throws.
            float opacity = opacityValues[eOpacity];
            data.strokeColor = ApplyOpacityARGB(desc.strokeColor, opacity);
            //NOTE: in PDFium Stroke width is measured in pixels (like many things there)
            // It's not NDC, it's not 0-1 range, it's 1-72 range (I'm not sure where values > 72 go)
            // Here's an actual conversion: count server writes stroke width in pixels and scale is multiplied by 
            // viewport dimension, (equal to dpi) => we have to take it to the amount of points - since it's lesser
            // than pixel by id specification.
            data.strokeThinkness = desc.strokeWidth * scale;
            
            // A fill whose source alpha is zero stays as it is even when an override is requested,
            // so unfilled shapes do not become filled.
            bool shouldChangeFillColor = (desc.fillColor & 0xFF000000L) != 0; // analyze only raw alpha here
            
            // An override replaces the whole fill with fillColor at alpha = opacity. Otherwise the
            // shape's own fill keeps its RGB and only its alpha is scaled.
            data.fillColor = overrideFillColor && shouldChangeFillColor ? FillColorBGRA(fillColor, opacity) 
                : ApplyOpacityARGB(desc.fillColor, opacity); // Already with alpha applied to F and S
            
            data.fillRule = desc.fillRule;
            data.handle = desc.hPdfPathObject;

            // The shape's width and height are multiplied by the same scale as the stroke, so
            // bounds matches the drawn size.
            Vector2 size = new Vector2(desc.width, desc.height) * scale; // note: scaling is already applied here
            bounds = new Rect(positionInPoints, size);
            
            return data;
        }

        /// <summary>
        /// The alpha is replaced by opacity, not multiplied with it: a half-transparent color at
        /// opacity 0.8 comes out with alpha 0.8. Color is a struct, so the caller's value is
        /// unchanged.
        /// </summary>
        public static int FillColorBGRA(Color fillColor, float opacity)
        {
            Color color = fillColor;
            color.a = opacity;
            return TypeHelperShared.ToIntBGRA(color);
        }
        
        private static int ApplyOpacityARGB (int argb, float opacity)
        {
            // Reads the top byte as alpha through an unsigned shift so the sign bit is not
            // smeared. It scales that alpha and puts it back over the unchanged low 24 color bits.
            // For example, alpha 0xFF at opacity 0.5 gives 127.5, which truncates to 0x7F.
            uint aUint = (uint)argb >> 24;
            return (argb & 0x00ffffff) | ((int)(uint) ((float)aUint * opacity)) << 24;
        }

        /// <summary>
        /// Builds a link annotation covering the rectangle: its min corner becomes left/top, the
        /// URL is stored as UTF-8 bytes, and no PDF object handle is attached.
        /// </summary>
        public static MarkupData GetHyperlinkVector(Rect rect, string urlString)
        {
            MarkupData vectorData = new MarkupData()
            {
                markupType = EMarkupType.PdfUriAnnot,
                left = rect.xMin,
                top = rect.yMin,
                width = rect.width,
                height = rect.height,
                handle = IntPtr.Zero,
                textString = Encoding.UTF8.GetBytes(urlString)
            };
            
            return vectorData;
        }
        #endregion
        
        #region RAW TO SIMPLE
        /// <summary>
        /// Picks the raw markup class for a vim markup's type. A null markup or an unlisted type
        /// gives null, so callers must handle a null result.
        /// </summary>
        public static RawVimMarkupData CreateRaw(vim.Marker.Markup vimMarkup)
        {
            if (vimMarkup == null)
            {
                return null;
            }
            

            switch (vimMarkup.type)
            {
                case Marker.MarkupType.Arrow:
                    return new RawArrowMarkupData(vimMarkup);
                case Marker.MarkupType.Callout:
                    return new RawCalloutMarkupData(vimMarkup);
                case Marker.MarkupType.Ellipse:
                // Ellipse, free text and square share one rectangle-based raw class, created with
                // a regular text style and the fixed 0.5 argument.
                case Marker.MarkupType.Freetext:
                case Marker.MarkupType.Square:
                    return new RawRectMarkupData(vimMarkup, TextStyleEnum.Regular, 0.5f);
                case Marker.MarkupType.Polygon:
                    return new RawPolygonMarkupData(vimMarkup);
                case Marker.MarkupType.Polyline:
                    return new RawPolylineMarkupData(vimMarkup);
                case Marker.MarkupType.Ink:
                    return new RawPenMarkupData(vimMarkup);
                default:
                    return null;
            }
        }

        #endregion
        
        /// <summary>
        /// Safe to call on a null markup: the null-conditional makes it return false.
        /// </summary>
        public static bool Is2DPin(this IEditableMarkup markup)
        {
            return markup?.As2DPin() != null;
        }

        /// <summary>
        /// Image layers always map to the IMAGE view. Sheet layers split into the pin view and the
        /// plain sheet view, depending on whether the markup is a 2D pin.
        /// </summary>
        public static HistoryOverView GetViewType(IEditableMarkup markup, MarkupLayerType layerType)
        {
            HistoryOverView historyView;
            if (layerType == MarkupLayerType.IMAGE)
            {
                historyView = HistoryOverView.IMAGE;
            }
            else if (layerType == MarkupLayerType.SHEET)
            {
                if (markup.Is2DPin())
                {
                    historyView = HistoryOverView.SHEET_PIN_2D;
                }
                else
                {
                    historyView = HistoryOverView.SHEET;
                }
            }
            else
            {
                // Any other layer type is logged and treated as IMAGE, so a history entry is still
                // produced.
                Debug.LogError("unknown markupLayerType");
                historyView = HistoryOverView.IMAGE;
            }

            return historyView;
        }

        /// <summary>
        /// Gives the replacement shape the old shape's id and image size, so it takes the old
        /// shape's identity and dimensions.
        /// </summary>
        public static void SetIDAndSizeFromOldShape(SingleShapeData newShape, SingleShapeData oldShape)
        {
            newShape.SetIdFromOtherShape(oldShape.Id);
            newShape.ChangeImageSize(oldShape.imgSize);
        }
        
        #region HISTORY MARKUP SAVE
        /// <summary>
        /// Every history method below works the same way: it passes the saver a factory, and the
        /// saver calls it with the history view and the markup's index to build the entry.
        /// </summary>
        public static void SaveChangePositionMarkupHistory(markup.create.IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.MarkupMoved(historyView, index, changeData));
        }
        
        /// <summary>
        /// changeData is indexed with the markup's position in the markups list, so it must be
        /// parallel to that list: same order and at least as many items.
        /// </summary>
        public static void SaveChangePositionMarkupsHistory(markup.create.IHistorySaver saver, List<IEditableMarkup> markups, List<MarkupChangePositionData> changeData)
        {
            saver.SaveMarkupsHistoryElem(markups, (historyView, mpIndex, arrayIndex) => new MarkupsHistory.MarkupMoved(historyView, mpIndex, changeData[arrayIndex]), false);
        }
        
        public static void SaveCreatedMarkupHistory(markup.create.IHistorySaver saver, IEditableMarkup markup)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) =>
            {
                // The raw snapshot is taken only when the saver invokes the factory, so it records
                // the markup as it is at that moment.
                var markupData = markup.Convert2Raw();
                return new MarkupsHistory.MarkupCreated(historyView, index, markupData);
            });
        }
        
        /// <summary>
        /// Each markup is converted to raw data by its position in the list when its entry is
        /// created; false is passed as for moves.
        /// </summary>
        public static void SaveCreatedMarkupsHistory(markup.create.IHistorySaver saver, List<IEditableMarkup> markups)
        {
            saver.SaveMarkupsHistoryElem(markups, (historyView, mpIndex, arrayIndex) =>
            {
                var markupData = markups[arrayIndex].Convert2Raw();
                return new MarkupsHistory.MarkupCreated(historyView, mpIndex, markupData);
            }, false);
        }
        
        public static void SaveDeletingMarkupHistory(markup.create.IHistorySaver saver, IEditableMarkup markup)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) =>
            {
                var markupData = markup.Convert2Raw();
                return new MarkupsHistory.MarkupDeleted(historyView, index, markupData);
            });
        }
        
        /// <summary>
        /// The same as the create batch except that entries are deletions and the last argument to
        /// the saver is true.
        /// </summary>
        public static void SaveDeletingMarkupsHistory(markup.create.IHistorySaver saver, List<IEditableMarkup> markups)
        {
            saver.SaveMarkupsHistoryElem(markups, (historyView, mpIndex, arrayIndex) =>
            {
                var markupData = markups[arrayIndex].Convert2Raw();
                return new MarkupsHistory.MarkupDeleted(historyView, mpIndex, markupData);
            }, true);
        }

        /// <summary>
        /// Records old and new text together with the position data, so both text and placement can
        /// be restored.
        /// </summary>
        public static void SaveMarkupTextHistory(markup.create.IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData, string textOld, string textNew)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextPropChanged(historyView, index, changeData, textOld, textNew));
        }

        public static void SaveMarkupTextSizeHistoryChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData, float textOld, float textNew)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextSizePropChanged(historyView, index, changeData, textOld, textNew));
        }

        public static void SaveMarkupStrokeSizeHistoryChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData, float strokeOld, float strokeNew)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StrokeThicknessPropChanged(historyView, index, changeData, strokeOld, strokeNew));
        }

        public static void SaveMarkupArrowSizePropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, float oldValue, float newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.ArrowSizePropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupStrokeTypePropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, LineTypeEnum oldValue, LineTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StrokeTypePropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupTextColorPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupStrokeColorPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StrokeColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupFillColorPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.FillColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupTextAlignmentPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, TextAlignmentEnum oldValue, TextAlignmentEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextAlignmentPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupOpacityPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, OpacityTypeEnum oldValue, OpacityTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.OpacityPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupArrowStartPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.ArrowStartPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupArrowEndPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.ArrowEndPropChanged(historyView, index, oldValue, newValue));
        }

        /// <summary>
        /// Only the old order value is stored; the current one comes from the markup's index
        /// supplied by the saver.
        /// </summary>
        public static void SaveMarkupOrderChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, int oldValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.MarkupOrderChanged(historyView, index, oldValue));
        }

        /// <summary>
        /// The stamp-specific entries accept only StampEditableShape, so they cannot be recorded
        /// for other markup types.
        /// </summary>
        public static void SaveStampPinColorPropChanged(markup.create.IHistorySaver saver, StampEditableShape markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StampColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveStampPinSizeHistoryChanged(markup.create.IHistorySaver saver, StampEditableShape markup, float oldValue, float newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StampSizePropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveStampVisibilityHistoryChanged(markup.create.IHistorySaver saver, StampEditableShape markup, bool oldValue, bool newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StampVisibilityPropChanged(historyView, index, oldValue, newValue));
        }
        
        /// <summary>
        /// The regular pin entries accept any IPinMarkup.
        /// </summary>
        public static void SavePinSizeHistoryChanged(markup.create.IHistorySaver saver, IPinMarkup markup, float oldValue, float newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.RegularPinSizePropChanged(historyView, index, oldValue, newValue));
        }

        public static void SavePinVisibilityHistoryChanged(markup.create.IHistorySaver saver, IPinMarkup markup, bool oldValue, bool newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.RegularPinVisibilityPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveCalloutBorderVisibilityPropChanged(markup.create.IHistorySaver saver, IEditableMarkup markup, bool oldValue, bool newValue)
        {
	        saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.CalloutBorderVisibilityPropChanged(historyView, index, oldValue, newValue));
        }
        #endregion

        /// <summary>
        /// Builds the polygon drawn for a regular pin from its position, scale and sheet width. A
        /// hidden pin is still built, but with no stroke and opacity None.
        /// </summary>
        public static PolygonMarkupData CreatePinShape(RegularPinMarkupRaw.MarkupData data)
        {
            Vector2[] verts = GetPinVerts(data.sheetSize.x, data.pos, data.scale);
            float baseThickness = 2f;
            // Stroke grows with the square root of the scale and shrinks with sheet width. Scale 1
            // on a sheet 1000 wide gives 0.8 * 1 * 2 / 1000 = 0.0016; scale 4 doubles that.
            return new PolygonMarkupData(verts.ToArray(), null)
            {
                eStrokeType = data.visible ? LineTypeEnum.Type1 : LineTypeEnum.None,
                strokeThickness = 0.8f * Mathf.Sqrt(data.scale) * (baseThickness / data.sheetSize.x),
                eStrokeColor = PinColor,
                eOpacity = data.visible ? OpacityTypeEnum.Opacity50 : OpacityTypeEnum.None,
                eFillColor = PinColor
            };
        }

        /// <summary>
        /// Returns a new copy of the pin outline, scaled by scale, divided by sheetWidth, and
        /// offset by pos. The first vertex therefore lands exactly on pos.
        /// </summary>
        public static Vector2[] GetPinVerts(float sheetWidth, Vector2 pos, float scale)
        {
            var res = new Vector2[pinVerts.Length];
            // The copy keeps the shared pinVerts template untouched by the in-place loops below.
            Array.Copy(pinVerts, res, pinVerts.Length);
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = new Vector2(res[i].x * scale, res[i].y * scale);
            }

            for (int i = 0; i < res.Length; i++)
            {
                // Both axes are divided by the sheet width, so the outline keeps its proportions
                // on any sheet. For example, vertex (-5, 5) at scale 0.5, width 100, pos (0.3,
                // 0.2) ends at (0.275, 0.225).
                res[i] = pos + res[i] / sheetWidth;
            }

            return res;
        }
        
        /// <summary>
        /// Intersection of two segments, each given by two points. The constructor stores the point
        /// where the infinite lines cross, and whether that point lies within both segments'
        /// ranges, widened by delta. The static overloads run the same test on other edge types.
        /// </summary>
        public class Intersection
        {
            public Intersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
            {
                // Parallel or collinear lines give a zero determinant; the constructor then
                // returns early, leaving haveIntersection false and intersection at zero.
                float den = (a1.x-a2.x) * (b1.y-b2.y) - (a1.y-a2.y) * (b1.x-b2.x);
                if(den == 0)
                    return;
 
                float t = a1.x*a2.y - a1.y*a2.x;
                float s = b1.x*b2.y - b1.y*b2.x;

                // Determinant form of the line-line crossing. For (0,0)-(2,2) against (0,2)-(2,0):
                // den = -8, t = 0 and s = -4, which gives (8/8, 8/8) = (1, 1).
                float resX = ((b1.x-b2.x) * t - (a1.x-a2.x) * s) / den;
                float resY = ((b1.y-b2.y) * t - (a1.y-a2.y) * s) / den;
                intersection = new Vector2(resX, resY);
                // The crossing counts only if it lies inside both segments' x and y ranges, each
                // widened by delta, so touching endpoints still count despite rounding.
                haveIntersection = (resX >= Mathf.Min(a1.x, a2.x) - delta && resX <= Mathf.Max(a1.x, a2.x) + delta)
                && (resX >= Mathf.Min(b1.x, b2.x) - delta && resX <= Mathf.Max(b1.x, b2.x) + delta)
                && (resY >= Mathf.Min(a1.y, a2.y) - delta && resY <= Mathf.Max(a1.y, a2.y) + delta)
                && (resY >= Mathf.Min(b1.y, b2.y) - delta && resY <= Mathf.Max(b1.y, b2.y) + delta);
            }

            /// <summary>
            /// The same calculation as the constructor, returning only the yes/no result.
            /// </summary>
            public static bool HasIntersection(Edge a, Edge b)
            {
                var p1 = a.p1;
                var p2 = a.p2;
                var p3 = b.p1;
                var p4 = b.p2;

                float den = (p1.x - p2.x)*(p3.y - p4.y) - (p1.y - p2.y)*(p3.x - p4.x);
                if(den == 0)
                    return false;

                float t = p1.x*p2.y - p1.y*p2.x;
                float s = p3.x*p4.y - p3.y*p4.x;

                float resX = ((p3.x - p4.x) * t - (p1.x - p2.x) * s) / den;
                float resY = ((p3.y - p4.y) * t - (p1.y - p2.y) * s) / den;
                return (resX >= Mathf.Min(p1.x, p2.x) - delta && resX <= Mathf.Max(p1.x, p2.x) + delta)
                       && (resX >= Mathf.Min(p3.x, p4.x) - delta && resX <= Mathf.Max(p3.x, p4.x) + delta)
                       && (resY >= Mathf.Min(p1.y, p2.y) - delta && resY <= Mathf.Max(p1.y, p2.y) + delta)
                       && (resY >= Mathf.Min(p3.y, p4.y) - delta && resY <= Mathf.Max(p3.y, p4.y) + delta);
            }

            /// <summary>
            /// Edges given by line coefficients a*x + b*y + c = 0 plus their min/max box. Boxes
            /// that do not overlap are rejected before any division.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.EdgeData e1, SheetRulerSnapping.EdgeData e2, out Vector2 intersection)
            {
	            intersection = Vector2.zero;
	            
	            if ((e1.max.x < e2.min.x) || (e1.max.y < e2.min.y) || (e2.max.x < e1.min.x) || (e2.max.y < e1.min.y))
	            {
		            return false;
	            }
	            
	            // Cramer's rule on the two line equations; a zero determinant means parallel lines
	            // and gives false with intersection left at zero.
	            float den = e1.a*e2.b - e1.b*e2.a;
                if(den == 0)
                    return false;
                
                float resX = (e1.b*e2.c - e2.b*e1.c) / den;
                float resY = (e2.a*e1.c - e1.a*e2.c) / den;
                
                intersection = new Vector2(resX, resY);

                return (resX >= e1.min.x - delta && resX <= e1.max.x + delta)
                       && (resX >= e2.min.x - delta && resX <= e2.max.x + delta)
                       && (resY >= e1.min.y - delta && resY <= e1.max.y + delta)
                       && (resY >= e2.min.y - delta && resY <= e2.max.y + delta);
            }
            
            /// <summary>
            /// Crossing of a general edge with a horizontal one at y = e2.y. x is solved from the
            /// line equation, which needs a nonzero a.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.EdgeData e1, SheetRulerSnapping.HorizontalEdgeData e2, out Vector2 intersection)
            {
	            intersection = Vector2.zero;
	            
	            if ((e1.max.y < e2.y) || (e2.y < e1.min.y)
	                                 || (e1.max.x < e2.xMin)|| (e2.xMax < e1.min.x))
	            {
		            return false;
	            }
	            
	            // With a = 0 the general edge is horizontal too, so there is no single crossing
	            // and the result is false.
	            if (e1.a == 0)
	            {
		            return false;
	            }
	            
	            // From a*x + b*y + c = 0 with y fixed: x = -(c + b*y) / a.
	            float resX = -(e1.c + e1.b*e2.y) / e1.a;
	            float resY = e2.y;

	            intersection = new Vector2(resX, resY);
	            
	            return (resX >= e1.min.x - delta && resX <= e1.max.x + delta)
	                   && (resX >= e2.xMin - delta && resX <= e2.xMax + delta)
	                   && (resY >= e1.min.y - delta && resY <= e1.max.y + delta);
            }
            
            /// <summary>
            /// Crossing of a general edge with a vertical one at x = e2.x. y is solved from the
            /// line equation, which needs a nonzero b.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.EdgeData e1, SheetRulerSnapping.VerticalEdgeData e2, out Vector2 intersection)
            {
	            intersection = Vector2.zero;
	            
	            if ((e1.max.x < e2.x) || (e2.x < e1.min.x)
	                                 || (e1.max.y < e2.yMin)|| (e2.yMax < e1.min.y))
	            {
		            return false;
	            }
	            
	            if (e1.b == 0)
	            {
		            return false;
	            }
	            
	            // From a*x + b*y + c = 0 with x fixed: y = -(c + a*x) / b.
	            float resY = -(e1.c + e1.a*e2.x) / e1.b;
	            float resX = e2.x;

	            intersection = new Vector2(resX, resY);
	            
	            return (resX >= e1.min.x - delta && resX <= e1.max.x + delta)
	                   && (resY >= e1.min.y - delta && resY <= e1.max.y + delta)
	                   && (resY >= e2.yMin - delta && resY <= e2.yMax + delta);
            }

            /// <summary>
            /// A horizontal and a vertical edge can only meet at (b.x, a.y). That point is always
            /// written out, and the result says whether it lies within both edges' ranges, widened
            /// by delta.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.HorizontalEdgeData a, SheetRulerSnapping.VerticalEdgeData b, out Vector2 intersection)
            {
	            intersection = new Vector2(b.x, a.y);

	            return (b.x >= a.xMin - delta && b.x <= a.xMax + delta)
	                   && (a.y >= b.yMin - delta && a.y <= b.yMax + delta);
            }
            
            private static string VectorToStr(Vector2 a)
            {
                return "[" + a.x.ToString() + ", " + a.y.ToString() + "]";
            }
            
            /// <summary>
            /// Returns the crossings of e with each edge in order. A point is dropped only if it
            /// approximately equals the last point added, so duplicates that are not consecutive
            /// remain.
            /// </summary>
            public static List<Vector2> GetDifferentIntersections(Edge e, Edge[] edges)
            {
                List<Vector2> res = new List<Vector2>();
                foreach (var edge in edges)
                {
                    var intersection = new Intersection(e.p1, e.p2, edge.p1, edge.p2);
                    bool t = res.Any() && Math2d.ApproximatelySame(res[res.Count - 1], intersection.intersection);
                    if (intersection.haveIntersection && !t)
                    {
                        res.Add(intersection.intersection);
                    }
                }

                return res;
            }

            /// <summary>
            /// Keeps one result per edge, including misses; callers must check haveIntersection on
            /// each.
            /// </summary>
            public static List<Intersection> GetIntersections(Edge e, Edge[] edges)
            {
                var result = new List<Intersection>();
                foreach (var edge in edges)
                {
	                result.Add(new Intersection(e.p1, e.p2, edge.p1, edge.p2));
                }

                return result;
            }
            
            /// <summary>
            /// Tolerance used by every range test in this class.
            /// </summary>
            private const float delta = 0.0001f;
            public Vector2 intersection { get; private set; }
            public bool haveIntersection { get; private set; }
        }

        /// <summary>
        /// Vector3 extension that forwards to Math2d's component-wise Mathf.Approximately
        /// comparison.
        /// </summary>
        public static bool ApproximatelySame(this Vector3 a, Vector3 b) => Math2d.ApproximatelySame(a, b);

        /// <summary>
        /// Plane vector helpers: dot and cross products, angles, rotation, bounding boxes,
        /// centroids and vertex transforms. Several methods come in a ref and a by-value form that
        /// return the same result.
        /// </summary>
        public static class Math2d
        {
            #region DOT PRODUCT AND COS/SIN
            // DotProduct - measurement same as vector, COS only size of vectors and angle between them
            // DotProduct = |v1| * |v2| * angle, COS = |v1| * |v2| * angle / |v1| * |v2| = angle
            public static float DotProduct(ref Vector2 v1, ref Vector2 v2)
            {
                return v1.x * v2.x + v1.y * v2.y;
            }
            public static float DotProduct(Vector2 v1, Vector2 v2)
            {
                return v1.x * v2.x + v1.y * v2.y;
            }
            
            public static Vector2 MakeLeft(Vector2 v)
            {
                return new Vector2(-v.y, v.x);
            }

            /// <summary>
            /// The ratio is clamped to [-1, 1] so that rounding cannot push it outside the range
            /// Mathf.Acos accepts.
            /// </summary>
            public static float Cos(ref Vector2 v1, ref Vector2 v2)
            {
                return Mathf.Clamp(DotProduct(ref v1, ref v2) / (v1.magnitude * v2.magnitude), -1, 1);
            }
            public static float Cos(Vector2 v1, Vector2 v2)
            {
                return Mathf.Clamp(DotProduct(ref v1, ref v2) / (v1.magnitude * v2.magnitude), -1, 1);
            }
            #endregion
            

            // Angle in rad between target and current vectors - from V1 to V2, clockwise
            // because unity cos receive only [0..PI]
            public static float AngleRad(Vector2 v1, Vector2 v2)
            {
                return AngleRad(ref v1, ref v2);
            }
            
            /// <summary>
            /// Result lies in [0, 2π): acos of the angle when the cross product is non-negative,
            /// and 2π minus it otherwise. From (1,0), (0,1) gives π/2 and (0,-1) gives 3π/2.
            /// </summary>
            public static float AngleRad(ref Vector2 v1, ref Vector2 v2)
            {
                // Mathf.Sign returns 1 for zero, so collinear vectors take the first branch: 0 for
                // the same direction, π for opposite ones.
                float crossSign = Mathf.Sign(Cross(ref v1, ref v2));
                float cosAsin = Mathf.Acos(Cos(ref v1, ref v2));
                if (crossSign > 0)
                {
                    return cosAsin;
                }
                else
                {
                    return 2 * Mathf.PI - cosAsin;
                }
            }
            
            // like Angle but save sign
            public static float SignedAngleRad(Vector2 v1, Vector2 v2)
            {
	            // Same angle magnitude as AngleRad but in (-π, π]: from (1,0), (0,-1) gives -π/2
	            // instead of 3π/2.
	            float crossSign = Mathf.Sign(Cross(ref v1, ref v2));
				float cosAsin = Mathf.Acos(Cos(ref v1, ref v2));

				return crossSign * cosAsin;
            }

            /// <summary>
            /// True when point a lies within threshold of the segment, with the ends extended by
            /// threshold along its direction.
            /// </summary>
            public static bool IsPointNearLine(Edge line, Vector2 a, float threshold)
            {
                // A zero-length segment is treated as a point, which also avoids dividing by a
                // zero length below.
                if (ApproximatelySame(line.p1, line.p2))
                {
                    return (a - line.p1).sqrMagnitude < threshold * threshold;
                }
                
                float lineLength = (line.p2 - line.p1).magnitude;
                var lineDir = (line.p2 - line.p1) / lineLength;
                
                // Projection of the point onto the segment direction. For (0,0)-(10,0) with
                // threshold 1, the point (11.5, 0) projects to 11.5 > 11 and is rejected.
                float lineToPointLength = DotProduct(a - line.p1, lineDir);
                if (lineToPointLength < -threshold || lineToPointLength > lineLength + threshold)
                {
                    return false;
                }
                
                // Perpendicular offset from the line. For (5, 0.5) it is (0, 0.5), squared 0.25 <
                // 1, so the point is near.
                var pointOnLine = a - line.p1 - lineDir * lineToPointLength;
                return pointOnLine.sqrMagnitude < threshold * threshold;
            }
            

            //example for 180 angle
            // v1 v2  fromAngle    toAngle     Raw         Signed
            // x' x'  356.8038     357.0668    0.2630615   0.2630615
            // x'     357.0668     46.36631    -310.7005   49.29949
            // x'     46.36631     4.135437    -42.23087   -42.23087
            // x' x'  357.0696     4.135437    8.065826    -8.064818 (PASS!!!, should be +8, but they are abs anyway)
            public static float DeltaAngleDeg(float fromAngle, float toAngle)
            {
                // Folds the raw difference into [-180, 180]: from 350 to 10 the raw -340 becomes
                // 20.
                float delta = toAngle - fromAngle;
                
                if (delta > 180)
                {
                    delta -= 360;
                }
                else if (delta < -180)
                {
                    delta = 360 + delta; //catching -361 - result should be -1, not 359
                }

                return delta;
            }

            /// <summary>
            /// Axis-aligned box with x/y at the minimum corner. For an empty array the sentinel
            /// values stay, giving a non-finite box.
            /// </summary>
            public static Rect CalculateAABB(Vector2[] vertices)
            {
                float xMin = float.MaxValue;
                float xMax = float.MinValue;
                float yMin = float.MaxValue;
                float yMax = float.MinValue;

	            for (int i = 0; i < vertices.Length; i++)
	            {
		            float x = vertices[i].x;
		            float y = vertices[i].y;
		            if (xMin > x)
		            {
			            xMin = x;
		            }
		            if (xMax < x)
		            {
			            xMax = x;
		            }
		            if (yMin > y)
		            {
			            yMin = y;
		            }
		            if (yMax < y)
		            {
			            yMax = y;
		            }
	            }
            	
	            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
            
            public static Rect CalculateAABBCentered(Vector2[] vertices)
            {
	            float xMin = float.MaxValue;
	            float xMax = float.MinValue;
	            float yMin = float.MaxValue;
	            float yMax = float.MinValue;

	            for (int i = 0; i < vertices.Length; i++)
	            {
		            float x = vertices[i].x;
		            float y = vertices[i].y;
		            if (xMin > x)
		            {
			            xMin = x;
		            }
		            if (xMax < x)
		            {
			            xMax = x;
		            }
		            if (yMin > y)
		            {
			            yMin = y;
		            }
		            if (yMax < y)
		            {
			            yMax = y;
		            }
	            }
            	
	            // Unlike CalculateAABB, the Rect's x/y hold the box center, so its xMin/yMin and
	            // center properties do not describe the real box.
	            return new Rect((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f, xMax - xMin, yMax - yMin);
            }

            
			/// <summary>
			/// Note: vectors must be normalized
			/// </summary>
			public static float ClosestAngleBetweenNormalizedDegAbs(Vector2 vn1, Vector2 vn2)
            {
                return Mathf.Abs(ClosestAngleBetweenNormalizedRad(vn1, vn2)*Mathf.Rad2Deg);
            }
			
			/// <summary>
			/// Note: vectors must be normalized
			/// </summary>
            public static float ClosestAngleBetweenNormalizedRad(Vector2 vn1, Vector2 vn2)
            {
                // Unlike Cos, the dot product is not clamped, so the inputs must be unit length or
                // Mathf.Acos may leave its range.
                return Mathf.Acos(DotProduct(ref vn1, ref vn2));
            }

			/// <summary>
			/// True with probability of about chance: 0 or below never passes, and values above 1
			/// always pass.
			/// </summary>
			public static bool Chance(float chance)
            {
                return chance > UnityEngine.Random.Range(0f, 1f);
            }

            /// <summary>
            /// Angle of v measured from the +x axis using AngleRad's rule, so (0,1) gives π/2 and
            /// (0,-1) gives 3π/2.
            /// </summary>
            public static float GetRotationRad(ref Vector2 v)
            {
                return AngleRad(ref right, ref v);
            }
            public static float GetRotationRad(Vector2 v)
            {
                return AngleRad(ref right, ref v);
            }
            public static float GetRotationDg(Vector2 v)
            {
                return GetRotationRad(ref v) * Mathf.Rad2Deg;
            }

            
			/// <summary>
			/// Note: area is positive only if vertices are ordered in clockwise, unity coordinate system
			/// </summary>
			public static Vector2 GetMassCenter(Vector2[] vertices)
            {
                float area;
                return GetMassCenter(vertices, out area);
            }
            /// <summary>
            /// Builds the closed edge loop from the vertices and returns its centroid; the area
            /// output is always non-negative.
            /// </summary>
            public static Vector2 GetMassCenter(Vector2[] vertices, out float area)
            {
                return GetMassCenter(GetEdges(vertices), out area);
            }

            #region CROSS PRODUCT
            /// <summary>
            /// Signed z-component of the 2D cross product: positive when b lies counter-clockwise
            /// from a in y-up axes.
            /// </summary>
            public static float Cross(ref Vector2 a, ref Vector2 b)
            {
                return a.x * b.y - a.y * b.x;
            }
            
            // same as DotProduct, only direction saved
            public static float Cross2(Vector2 a, Vector2 b)
            {
                return (a.x * b.y - a.y * b.x);
            }
            #endregion
            

            /// <summary>
            /// Snaps dir to the nearest multiple of snapAngleDeg, measured from +y, when it is
            /// within deltaDeg. For example, 43° with step 45 and tolerance 5 snaps to 45°, and
            /// 358° rounds to 360°, which is straight up.
            /// </summary>
            public static Vector2 GetSnap(Vector2 dir, int snapAngleDeg, float deltaDeg)
            {
                float angleDeg = 0;
                if (dir == Vector2.zero)
                {
                    angleDeg = 0;
                }
                else
                {
                    // Uses AngleRad from +y, so the angle is in [0, 360) after conversion, and
                    // RotateVertex below turns +y by the same amount.
                    angleDeg = Math2d.AngleRad(Vector2.up, dir) * Mathf.Rad2Deg;
                }

                angleDeg = angleDeg % 360;

                int closestAngle = Mathf.RoundToInt(angleDeg / snapAngleDeg) * snapAngleDeg;
                if (Mathf.Abs(angleDeg - closestAngle) < deltaDeg)
                {
                    var snapDir = RotateVertex(Vector2.up, closestAngle * Mathf.Deg2Rad);
                    // Projects dir onto the snapped direction, so the length along it is kept. A
                    // zero dir snaps to up but comes back as the zero vector.
                    return snapDir * Vector2.Dot(snapDir, dir);
                }
                else
                {
                    return dir;
                }
            }
            
			/// <summary>
			/// Note: area is positive only if vertices are ordered in clockwise, unity coordinate system
			/// </summary>
            public static Vector2 GetMassCenter(Edge[] edges, out float area)
            {
                // Shoelace centroid over a closed loop of edges. For the square
                // (0,0),(1,0),(1,1),(0,1), the terms sum to Area = 2, xSum = 3 and ySum = 3,
                // giving area 1 and center (3/6, 3/6) = (0.5, 0.5).
                var xSum = 0f;
                var ySum = 0f;
                var Atmp = 0f;
                var Area = 0f;
            
                for (int i = 0; i < edges.Length; i++)
                {
                    var p1 = edges[i].p1;
                    var p2 = edges[i].p2;
                    // Twice the signed area of the triangle formed by the origin and this edge;
                    // the sum over all edges gives twice the polygon's signed area.
                    Atmp = p1.x*p2.y - p2.x*p1.y;
                    Area += Atmp;
                    xSum += (p1.x + p2.x) * Atmp;
                    ySum += (p1.y + p2.y) * Atmp;
                }

                // The reported area drops the sign. The centroid divides by the signed total, so
                // reversing the vertex order gives the same center.
                area = Mathf.Abs(Area) / 2;
                Area *= 3;
                xSum = xSum / Area;
                ySum = ySum / Area;
            
                return new Vector2(xSum, ySum);
            }
            
            /// <summary>
            /// One edge per vertex, with the last edge closing back to the first vertex. At least
            /// one vertex is required, and a single vertex yields one zero-length edge.
            /// </summary>
            public static Edge[] GetEdges(Vector2[] vertices)
            {
                var result = new Edge[vertices.Length];
                for (int i = 0; i < vertices.Length - 1; i++)
                {
                    result[i] = new Edge(vertices[i], vertices[i + 1]);
                }
            
                result[vertices.Length - 1] = new Edge(vertices[vertices.Length - 1], vertices[0]);
                return result;
            }
            
            /// <summary>
            /// Moves the caller's vertices in place; nothing is copied.
            /// </summary>
            public static void ShiftVertices(Vector2[] vertices, Vector2 offset)
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] += offset;
                }
            }
            
            public static void ShiftVertices(List<Vector2> vertices, Vector2 offset)
            {
                for (int i = 0; i < vertices.Count; i++)
                {
                    vertices[i] += offset;
                }
            }

            /// <summary>
            /// Scales in place. ScaleVertices2 below leaves the input untouched and returns a new
            /// array.
            /// </summary>
            public static void ScaleVertices(Vector2[] vertices, float scale)
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i] *= scale;
                }
            }
            
            public static Vector2[] ScaleVertices2(Vector2[] vertices, float scale)
            {
                var res = new Vector2[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    res[i] = vertices[i] * scale;
                }
                return res;
            }

            public static Vector2[] OffsetVerticesFromCenter(Vector2[] circulatedVertices, float offset)
            {
                // NOTE: vertices should be centered around (0, 0) and given IN CURRENT COORDINATE SYSTEM
                List<Vector2> res = new List<Vector2>();
                // Works on each triple of consecutive vertices and moves only the middle one. The
                // first and last entries therefore serve only as neighbours, and the caller must
                // repeat vertices at the ends to cover a closed loop.
                for (int i = 0; i < circulatedVertices.Length - 2; i++)
                {
                    Vector2 prev = circulatedVertices[i + 1] - circulatedVertices[i];
                    Vector2 next = circulatedVertices[i + 2] - circulatedVertices[i + 1];
                    var cross = Cross(ref prev, ref next);
                    // The difference of the unit edge directions points along the corner's
                    // bisector, and the cross-product sign orients it. For the corner (1,-1)
                    // between (-1,-1) and (1,1), movement is (-1,1), so a positive offset moves it
                    // toward the center.
                    var movement = (prev.normalized - next.normalized) * Mathf.Sign(-cross);
                    // Straight-through vertices give zero movement and are dropped, so the output
                    // can be shorter than the input.
                    if (!Mathf.Approximately(movement.sqrMagnitude, 0))
                    {
                        res.Add(circulatedVertices[i + 1] + movement.normalized * offset);
                    }
                }

                return res.ToArray();
            }
            /// <summary>
            /// Computes cosine and sine once and rotates every vertex into a new array; the input
            /// is left unchanged.
            /// </summary>
            public static Vector2[] RotateVerticesRad(Vector2[] vertices, float angle)
            {
                float cosA = Mathf.Cos(angle);
                float sinA = Mathf.Sin(angle);

                Vector2[] res = new Vector2[vertices.Length];
                for (int i = 0; i < res.Length; i++)
                {
                    res[i] = RotateVertex(vertices[i], cosA, sinA);
                }

                return res;
            }

            /// <summary>
            /// Counter-clockwise rotation in y-up axes: (1,0) rotated by π/2 gives (0,1).
            /// </summary>
            public static Vector2 RotateVertex(Vector2 v, float alpha)
            {
                float cosA = Mathf.Cos(alpha);
                float sinA = Mathf.Sin(alpha);

                return new Vector2(v.x * cosA - v.y * sinA,
                    v.x * sinA + v.y * cosA);
            }

            public static Vector2 RotateVertex(Vector2 v, float cosA, float sinA)
            {
                return new Vector2(v.x * cosA - v.y * sinA,
                    v.x * sinA + v.y * cosA);
            }

            #region APPROXIMATELY SAME
            /// <summary>
            /// Compares each component with Mathf.Approximately, which scales its tolerance with
            /// the size of the values.
            /// </summary>
            public static bool ApproximatelySame(Vector2 a, Vector2 b)
            {
                return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.y, b.y);
            }
            
            public static bool ApproximatelySame(Vector3 a, Vector3 b)
            {
                return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.y, b.y) && Mathf.Approximately(a.z, b.z);
            }

            /// <summary>
            /// Fixed per-component tolerance with a strict comparison: a difference exactly equal
            /// to delta counts as different.
            /// </summary>
            public static bool ApproximatelySame(Vector3 a, Vector3 b, float delta)
            {
                return (Mathf.Abs(a.x - b.x) < delta) && (Mathf.Abs(a.y - b.y) < delta) && (Mathf.Abs(a.z - b.z) < delta);
            }
            #endregion
            
            
            
            /// <summary>
            /// Rotates both endpoints by a precomputed cosine and sine, returning a new edge.
            /// </summary>
            public static Edge RotateEdge(Edge e, float cosA, float sinA)
            {
                return new Edge(RotateVertex(e.p1, cosA, sinA), RotateVertex(e.p2, cosA, sinA));
            }
            
            #region CONSTS AND VARIABLES
            public static float PIdiv180 = Mathf.PI / 180;
            /// <summary>
            /// The +x reference axis for GetRotationRad. It is passed by ref only to avoid a copy,
            /// and AngleRad only reads it.
            /// </summary>
            static Vector2 right = new Vector2(1, 0);
            #endregion
        }
    }
}
