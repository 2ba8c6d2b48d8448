/*
 * Declares attached WPF properties that let any DependencyObject carry extra settings: helper,
 * modal and placeholder text, a modal message level, a label, an input height, an icon with its
 * width and height, and a required flag. Each property is registered once on this class and read
 * or written through a static Get/Set pair that wraps GetValue and SetValue. An element where a
 * property was never set reads back that property's registered default.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Shapes;
using ralveto;

namespace SharedGui.Helpers
{
    public static class CommonControlHelper
    {
        #region Helper Text

        /// <summary>
        /// Every string property in this class defaults to null, so an element that never had a
        /// value reads back null.
        /// </summary>
        public static readonly DependencyProperty HelperTextProperty =
            DependencyProperty.RegisterAttached("HelperText", typeof(string), typeof(CommonControlHelper), new PropertyMetadata(null));

        /// <summary>
        /// GetValue returns the registered default for an unset element, so the casts in these
        /// getters do not fail even for value types. A null element throws NullReferenceException
        /// in every accessor of this class.
        /// </summary>
        public static string GetHelperText(DependencyObject obj)
        {
            return (string)obj.GetValue(HelperTextProperty);
        }

        public static void SetHelperText(DependencyObject obj, string value)
        {
            obj.SetValue(HelperTextProperty, value);
        }

        #endregion

        #region Modal Text

        public static readonly DependencyProperty ModalTextProperty =
            DependencyProperty.RegisterAttached("ModalText", typeof(string), typeof(CommonControlHelper), new PropertyMetadata(null));

        public static string GetModalText(DependencyObject obj)
        {
            return (string)obj.GetValue(ModalTextProperty);
        }

        public static void SetModalText(DependencyObject obj, string value)
        {
            obj.SetValue(ModalTextProperty, value);
        }

        /// <summary>
        /// Defaults to MessageLevel.Warning, so an element with ModalText but no level set reads
        /// back as a warning.
        /// </summary>
        public static readonly DependencyProperty ModalTextLevelProperty =
            DependencyProperty.RegisterAttached("ModalTextLevel", typeof(MessageLevel), typeof(CommonControlHelper), new PropertyMetadata(MessageLevel.Warning));

        public static MessageLevel GetModalTextLevel(DependencyObject obj)
        {
            return (MessageLevel)obj.GetValue(ModalTextLevelProperty);
        }

        public static void SetModalTextLevel(DependencyObject obj, MessageLevel value)
        {
            obj.SetValue(ModalTextLevelProperty, value);
        }

        #endregion

        #region Placeholder

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(CommonControlHelper), new PropertyMetadata(null));

        public static string GetPlaceholder(DependencyObject obj)
        {
            return (string)obj.GetValue(PlaceholderProperty);
        }

        public static void SetPlaceholder(DependencyObject obj, string value)
        {
            obj.SetValue(PlaceholderProperty, value);
        }

        #endregion

        #region Label

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.RegisterAttached("Label", typeof(string), typeof(CommonControlHelper), new PropertyMetadata(null));

        public static string GetLabel(DependencyObject obj)
        {
            return (string)obj.GetValue(LabelProperty);
        }

        public static void SetLabel(DependencyObject obj, string value)
        {
            obj.SetValue(LabelProperty, value);
        }

        #endregion

        #region InputHeight

        /// <summary>
        /// The registered default 0.0 is what GetInputHeight returns for an element where it was
        /// never set.
        /// </summary>
        public static readonly DependencyProperty InputHeightProperty =
            DependencyProperty.RegisterAttached("InputHeight", typeof(double), typeof(CommonControlHelper), new PropertyMetadata(0.0));

        public static double GetInputHeight(DependencyObject obj)
        {
            return (double)obj.GetValue(InputHeightProperty);
        }

        /// <summary>
        /// Unlike its getter, this setter takes a string and parses it with the invariant culture,
        /// so "12.5" becomes 12.5 even where the current culture uses a comma as decimal separator.
        /// A null string gives 0, and text that is not a number throws FormatException.
        /// </summary>
        public static void SetInputHeight(DependencyObject obj, string value)
        {
            obj.SetValue(InputHeightProperty, Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        #endregion

        #region Icon

        /// <summary>
        /// The type is System.Windows.Shapes.Path, a vector shape element, not a file path.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached("Icon", typeof(Path), typeof(CommonControlHelper), new PropertyMetadata(null));

        public static Path GetIcon(DependencyObject obj)
        {
            return (Path)obj.GetValue(IconProperty);
        }

        public static void SetIcon(DependencyObject obj, Path value)
        {
            obj.SetValue(IconProperty, value);
        }

        #endregion

        #region Icon size

        /// <summary>
        /// Width and height both default to 16.0, so an element with neither set reads as 16 by 16;
        /// each is set on its own.
        /// </summary>
        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.RegisterAttached("IconWidth", typeof(double), typeof(CommonControlHelper), new PropertyMetadata(16.0));

        public static double GetIconWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(IconWidthProperty);
        }

        public static void SetIconWidth(DependencyObject obj, double value)
        {
            obj.SetValue(IconWidthProperty, value);
        }

        public static readonly DependencyProperty IconHeightProperty =
            DependencyProperty.RegisterAttached("IconHeight", typeof(double), typeof(CommonControlHelper), new PropertyMetadata(16.0));

        public static double GetIconHeight(DependencyObject obj)
        {
            return (double)obj.GetValue(IconHeightProperty);
        }

        public static void SetIconHeight(DependencyObject obj, double value)
        {
            obj.SetValue(IconHeightProperty, value);
        }

        #endregion
        
        #region Required field

        /// <summary>
        /// False by default; only elements explicitly marked read back as required.
        /// </summary>
        public static readonly DependencyProperty IsRequiredProperty =
            DependencyProperty.RegisterAttached("IsRequired", typeof(bool), typeof(CommonControlHelper), new PropertyMetadata(false));

        public static bool GetIsRequired(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsRequiredProperty);
        }

        public static void SetIsRequired(DependencyObject obj, bool value)
        {
            obj.SetValue(IsRequiredProperty, value);
        }
        
        #endregion
    }
}
