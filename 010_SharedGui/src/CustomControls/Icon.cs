/*
 * A templated control that only carries a Path in IconShape, with drawing left to the default
 * style keyed by the Icon type. The property defaults to null and has no change callback, so the
 * control holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SharedGui.CustomControls
{
    public class Icon : Control
    {
        public static readonly DependencyProperty IconShapeProperty;

        public Path IconShape
        {
            get => (Path)GetValue(IconShapeProperty);
            set => SetValue(IconShapeProperty, value);
        }
        
        static Icon()
        {
            IconShapeProperty = DependencyProperty.Register("IconShape",
                                                             typeof(Path),
                                                             typeof(Icon),
                                                             new PropertyMetadata(null));
            
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Icon),
                                                      new FrameworkPropertyMetadata(typeof(Icon)));
        }
    }
}
