/*
 * A XAML markup extension that folds the listed styles, in order, into one new Style through
 * Merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace SharedGui.Extensions
{
    [MarkupExtensionReturnType(typeof(Style))]
    public class StyleMerger : MarkupExtension
    {
        public IEnumerable<Style> Styles { get; set; } = Enumerable.Empty<Style>();

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // An empty list throws instead of producing an empty style.
            if (!Styles.Any())
                throw new ArgumentException("No input resource keys specified.");

            Style merged = new();

            foreach (Style style in Styles)
                merged.Merge(style);

            return merged;
        }

        private readonly Style[] _inputStyle;
    }
}
