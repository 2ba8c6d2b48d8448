/*
 * Button subclass that holds a selection flag and five image sources as dependency properties, so
 * they can be bound and styled from XAML. The class itself holds no logic choosing which image to
 * show; that is left to the style and template found through its own default style key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharedGui.CustomControls
{
    public class BitmapButton : Button
    {
        /// <summary>
        /// Registered without metadata, so IsSelected defaults to false and nothing in this class
        /// reacts when it changes.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(BitmapButton));

        public static readonly DependencyProperty ClickImageProperty =
            DependencyProperty.Register("ClickImage", typeof(ImageSource), typeof(BitmapButton));

        public static readonly DependencyProperty DefImageProperty =
            DependencyProperty.Register("DefImage", typeof(ImageSource), typeof(BitmapButton));

        public static readonly DependencyProperty OverImageProperty =
            DependencyProperty.Register("OverImage", typeof(ImageSource), typeof(BitmapButton));

        public static readonly DependencyProperty DisImageProperty =
            DependencyProperty.Register("DisImage", typeof(ImageSource), typeof(BitmapButton));

        /// <summary>
        /// Points the default style lookup at BitmapButton instead of Button, so the theme style
        /// keyed to this type supplies its template.
        /// </summary>
        static BitmapButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BitmapButton),
                new FrameworkPropertyMetadata(typeof(BitmapButton)));
        }

        /// <summary>
        /// Like the image properties below, this wrapper only calls GetValue and SetValue, because
        /// bindings set the dependency property without going through it.
        /// </summary>
        public bool IsSelected
        {
            get => (bool) GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public ImageSource ClickImage
        {
            get => (ImageSource) GetValue(ClickImageProperty);
            set => SetValue(ClickImageProperty, value);
        }

        public ImageSource DefImage
        {
            get => (ImageSource) GetValue(DefImageProperty);
            set => SetValue(DefImageProperty, value);
        }

        public ImageSource OverImage
        {
            get => (ImageSource) GetValue(OverImageProperty);
            set => SetValue(OverImageProperty, value);
        }

        public ImageSource DisImage
        {
            get => (ImageSource) GetValue(DisImageProperty);
            set => SetValue(DisImageProperty, value);
        }
    }
}
