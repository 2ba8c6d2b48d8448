/*
 * Defines a user control that shows an icon of a chosen IconType and keeps text for a popup. Both
 * are dependency properties so that XAML can bind them.
 */
using System.Windows;
using System.Windows.Controls;

namespace SharedGui
{
    /// <summary>
    /// Which icon the control shows. None is the first member, so it is the default value of
    /// IconTypeProperty.
    /// </summary>
    public enum IconType
    {
        None,
        Info,
        Warning
    }

    public partial class ImageWithPopup : UserControl
    {
        public static readonly DependencyProperty IconTypeProperty = DependencyProperty.Register("IconType", typeof(IconType), typeof(ImageWithPopup));
        public static readonly DependencyProperty PopupTextProperty = DependencyProperty.Register("PopupText", typeof(string), typeof(ImageWithPopup));

        public ImageWithPopup()
        {
            InitializeComponent();
        }

        public IconType IconType
        {
            get => (IconType)GetValue(IconTypeProperty);
            set => SetValue(IconTypeProperty, value);
        }

        public string PopupText
        {
            get => (string)GetValue(PopupTextProperty);
            set => SetValue(PopupTextProperty, value);
        }
    }
}
