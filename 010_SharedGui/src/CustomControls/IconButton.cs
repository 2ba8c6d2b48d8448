/*
 * A Button whose default style, keyed by IconButton, can show a Path icon beside the content. The
 * class holds only style values (corner radius, icon size, margins and the side the icon sits on)
 * as dependency properties without change callbacks, so all layout is done by the template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SharedGui.CustomControls
{
    /// <summary>
    /// Side of the content the icon is placed on; Left is the registered default.
    /// </summary>
    public enum IconPosition
    {
        Left,
        Right,
    }
    
    public class IconButton : Button
    {
        public static readonly DependencyProperty CornerRadiusProperty;
        
        /// <summary>
        /// Registered defaults are a null icon, zero width and height and zero margins, so a style
        /// or caller supplies real values.
        /// </summary>
        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty IconWidthProperty;
        public static readonly DependencyProperty IconHeightProperty;
        public static readonly DependencyProperty IconMarginProperty;
        public static readonly DependencyProperty ContentMarginProperty;
        public static readonly DependencyProperty IconPositionProperty;

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
        
        public Path Icon
        {
            get => (Path)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public double IconWidth
        {
            get => (double)GetValue(IconWidthProperty);
            set => SetValue(IconWidthProperty, value);
        }

        public double IconHeight
        {
            get => (double)GetValue(IconHeightProperty);
            set => SetValue(IconHeightProperty, value);
        }

        public Thickness IconMargin
        {
            get => (Thickness)GetValue(IconMarginProperty);
            set => SetValue(IconMarginProperty, value);
        }

        public Thickness ContentMargin
        {
            get => (Thickness)GetValue(ContentMarginProperty);
            set => SetValue(ContentMarginProperty, value);
        }

        public IconPosition IconPosition
        {
            get => (IconPosition)GetValue(IconPositionProperty);
            set => SetValue(IconPositionProperty, value);
        }

        static IconButton()
        {
            // No corner rounding unless set.
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(IconButton),
                new PropertyMetadata(new CornerRadius(0)));
            
            
            IconProperty = DependencyProperty.Register("Icon", typeof(Path), typeof(IconButton), new PropertyMetadata(null));
            IconWidthProperty = DependencyProperty.Register("IconWidth", typeof(double), typeof(IconButton),
                new PropertyMetadata(0.0));
            IconHeightProperty = DependencyProperty.Register("IconHeight", typeof(double), typeof(IconButton),
                new PropertyMetadata(0.0));
            IconMarginProperty = DependencyProperty.Register("IconMargin", typeof(Thickness), typeof(IconButton),
                new PropertyMetadata(new Thickness()));
            ContentMarginProperty = DependencyProperty.Register("ContentMargin", typeof(Thickness), typeof(IconButton),
                new PropertyMetadata(new Thickness()));
            IconPositionProperty = DependencyProperty.Register("IconPosition", typeof(IconPosition), typeof(IconButton),
                new PropertyMetadata(IconPosition.Left));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(IconButton),
                new FrameworkPropertyMetadata(typeof(IconButton)));
        }

        /// <summary>
        /// Empty; the static constructor's style key override already applies to every instance.
        /// </summary>
        public IconButton()
        {
        }
    }
}
