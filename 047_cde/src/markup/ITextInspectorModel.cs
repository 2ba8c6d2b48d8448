/*
 * Holds the settings an inspector edits for a text markup: text color, size and alignment,
 * background color and opacity, and border color, weight and line type, each readable and
 * writable. Two methods shift size and weight by a modifier.
 */
namespace markup
{
    public interface ITextInspectorModel : IInspectorModel
    {
        vim.ColorTypeEnum             TextColor { get; set; }
        int                           TextSize { get; set; }
        TextAlignmentEnum             TextAlignment { get; set; }
        vim.ColorTypeEnum             BackgroundColor { get; set; }
        OpacityTypeEnum               BackgroundOpacity { get; set; }
        vim.ColorTypeEnum             BorderColor { get; set; }
        int                           BorderWeight { get; set; }
        LineTypeEnum                  BorderLineType { get; set; }

        /// <summary>
        /// Text size and border weight are stored as int, but these take a float modifier, so an
        /// implementation must turn its result back into an int.
        /// </summary>
        void ChangeTextSize(float     modifier);
        void ChangeBorderWeight(float modifier);
    }
}
