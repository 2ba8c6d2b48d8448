/*
 * A TextBox subclass whose template shows a collapsed TextBlock with expand and collapse buttons.
 * OnApplyTemplate hooks the three parts, and whenever the collapsed block resizes or the text
 * changes, IsTextTrimmed measures the text and IsTrimmed records whether it overflows. The buttons
 * set IsExpanded, whose callback switches the visual state between "Expanded" and "Collapsed", and
 * raise the matching event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharedGui.CustomControls
{
    public class ExpandableTextBlock : TextBox
    {
        /// <summary>
        /// The field is private, so within this class IsExpanded is set only by the two button
        /// handlers; the public getter exposes it read-only.
        /// </summary>
        private static readonly DependencyProperty IsExpandedProperty;
        public static readonly DependencyProperty IsTrimmedProperty;

        public event EventHandler Expanded;
        public event EventHandler Collapsed;

        /// <summary>
        /// Kept so OnTextChanged can remeasure; null until a template supplying all three parts is
        /// applied.
        /// </summary>
        private TextBlock collapsedText;

        public bool IsExpanded => (bool) GetValue(IsExpandedProperty);
        public bool IsTrimmed => (bool) GetValue(IsTrimmedProperty);

        static ExpandableTextBlock()
        {
            IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ExpandableTextBlock),
                new PropertyMetadata(false, IsExpandedPropertyChanged));
            
            IsTrimmedProperty = DependencyProperty.Register("IsTrimmed", typeof(bool), typeof(ExpandableTextBlock),
                new PropertyMetadata(false));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExpandableTextBlock),
                new FrameworkPropertyMetadata(typeof(ExpandableTextBlock)));
        }
        
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // All three parts are required; if any is missing nothing is hooked and IsTrimmed
            // stays false.
            if (!(GetTemplateChild("PART_CollapsedText") is TextBlock collapsedTextBlock))
                return;

            if (!(GetTemplateChild("PART_ExpandButton") is Button expandButton))
                return;

            if (!(GetTemplateChild("PART_CollapseButton") is Button collapseButton))
                return;

            collapsedText = collapsedTextBlock;
            collapsedTextBlock.SizeChanged += CollapsedTextBlock_SizeChanged;
            expandButton.Click += ExpandButton_OnClick;
            collapseButton.Click += CollapseButton_OnClick;
        }

        /// <summary>
        /// Lays the text out on one line with the block's font, culture, flow direction and DPI
        /// scale, and returns true when that width exceeds the block's rendered width. ActualWidth
        /// is 0 before layout, so any non-empty text counts as trimmed then.
        /// </summary>
        private static bool IsTextTrimmed(TextBlock textBlock)
        {
            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;

            var formattedText = new FormattedText(textBlock.Text,
                                                  System.Globalization.CultureInfo.CurrentCulture,
                                                  textBlock.FlowDirection,
                                                  new Typeface(textBlock.FontFamily,
                                                               textBlock.FontStyle,
                                                               textBlock.FontWeight,
                                                               textBlock.FontStretch),
                                                  textBlock.FontSize,
                                                  textBlock.Foreground,
                                                  pixelsPerDip);

            double textWidth = formattedText.Width;
            double textBlockWidth = textBlock.ActualWidth;

            return textWidth > textBlockWidth;
        }

        private void CollapsedTextBlock_SizeChanged(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBlock collapsedTextBlock))
                return;

            bool isTrimmed = IsTextTrimmed(collapsedTextBlock);
            SetValue(IsTrimmedProperty, isTrimmed);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            // Before a template is applied there is no block to measure; the SizeChanged handler
            // covers the first measurement.
            if (collapsedText != null)
                SetValue(IsTrimmedProperty, IsTextTrimmed(collapsedText));
        }

        private void ExpandButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetValue(IsExpandedProperty, true);
            Expanded?.Invoke(this, EventArgs.Empty);
        }

        private void CollapseButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetValue(IsExpandedProperty, false);
            Collapsed?.Invoke(this, EventArgs.Empty);
        }

        private static void IsExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ExpandableTextBlock expandableTextBlock))
                return;

            // The third argument asks the VisualStateManager to play any transitions the template
            // defines between the states.
            string state = e.NewValue is true ? "Expanded" : "Collapsed";
            VisualStateManager.GoToState(expandableTextBlock, state, true);
        }
    }
}
