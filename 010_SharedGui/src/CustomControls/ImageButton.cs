/*
 * A Button carrying a selection flag and four ImageSource properties for its default style to
 * choose from; the class has no behaviour of its own. Each property is registered without
 * metadata, so it defaults to its type's default: null for the images and false for IsSelected,
 * with no change callbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace SharedGui.CustomControls
{
    public class ImageButton : Button
    {

        /// <summary>
        /// A plain flag set from outside; clicking the button does not change it in this class.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty;
        public static readonly DependencyProperty ClickImageProperty;
        public static readonly DependencyProperty DefImageProperty;
        public static readonly DependencyProperty OverImageProperty;
        public static readonly DependencyProperty DisImageProperty;

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public ImageSource ClickImage
        {
            get => (ImageSource)GetValue(ClickImageProperty);
            set => SetValue(ClickImageProperty, value);
        }

        public ImageSource DefImage
        {
            get => (ImageSource)GetValue(DefImageProperty);
            set => SetValue(DefImageProperty, value);
        }

        public ImageSource OverImage
        {
            get => (ImageSource)GetValue(OverImageProperty);
            set => SetValue(OverImageProperty, value);
        }

        public ImageSource DisImage
        {
            get => (ImageSource)GetValue(DisImageProperty);
            set => SetValue(DisImageProperty, value);
        }

        static ImageButton()
		{
            IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(ImageButton));
            ClickImageProperty = DependencyProperty.Register("ClickImage", typeof(ImageSource), typeof(ImageButton));
            DefImageProperty = DependencyProperty.Register("DefImage", typeof(ImageSource), typeof(ImageButton));
            OverImageProperty = DependencyProperty.Register("OverImage", typeof(ImageSource), typeof(ImageButton));
            DisImageProperty = DependencyProperty.Register("DisImage", typeof(ImageSource), typeof(ImageButton));

            // Default style key override, so the theme's ImageButton style provides the template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(typeof(ImageButton)));
		}
    }
}
