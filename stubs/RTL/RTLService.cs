// Stand-in for the RTL text service library (right-to-left text shaping for Unity text): only the members the viewer
// calls. No right-to-left language is active here, so text passes through unchanged.
namespace RTL
{
    /// <summary>How digits in the text are written.</summary>
    public enum NumberFormat
    {
        Input,
        Western,
        Eastern,
    }

    /// <summary>Which text engine the converted string is meant for.</summary>
    public enum ConvertDirection
    {
        Unity,
        Native,
    }

    /// <summary>Glyph metrics of the font used to measure wrapped lines: the font, size and style the
    /// text is drawn with.</summary>
    public class UnityFontInfo
    {
        public UnityEngine.Font Font;
        public int FontSize;
        public UnityEngine.FontStyle FontStyle;
    }

    public static class RTLService
    {
        /// <summary>True while the user interface language is written right to left.</summary>
        public static bool isRTL { get; set; }

        public static string Convert(string text, NumberFormat numberFormat, ConvertDirection direction = ConvertDirection.Unity)
        {
            return text;
        }

        public static string ConvertWordWrap(string text, float width, UnityFontInfo fontInfo, NumberFormat numberFormat, ConvertDirection direction = ConvertDirection.Unity)
        {
            return text;
        }
    }
}
