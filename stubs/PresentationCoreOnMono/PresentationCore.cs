// Stand-in for WPF's PresentationCore (System.Windows.Visibility, System.Windows.Media.Brush) so that
// classes holding these in fields load under Mono in the tests; nothing is drawn. Also ImageSource/BitmapSource and
// Interop.Imaging.CreateBitmapSourceFromHBitmap for the Revit plug-in's ribbon images (examples/RevitHost).
// The element base classes (Visual, UIElement), FontWeight, Duration, an animation and a blur effect (held,
// never run) at the end, under the PresentationFramework stand-in's windows (the shared modal dialog).
// Last, the assembly attribute a WPF program's build puts on its exe for each content file (042's BribeRo.exe), so
// that exe's attributes can be read (xunit reads them to name a theory's enum data).
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }
}

namespace System.Windows.Media
{
    public abstract class Brush
    {
    }
}

namespace System.Windows.Media
{
    // Ribbon button images (the Revit plug-in's PushButtonData.Image): held, never drawn.
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : System.Windows.Media.ImageSource
    {
    }

    internal sealed class HBitmapSource : BitmapSource
    {
        internal IntPtr Handle;
    }

    public class BitmapSizeOptions
    {
        public static BitmapSizeOptions FromEmptyOptions() => new BitmapSizeOptions();
    }
}

namespace System.Windows.Interop
{
    public static class Imaging
    {
        /// <summary>A bitmap source that keeps the GDI bitmap handle it was made from.</summary>
        public static System.Windows.Media.Imaging.BitmapSource CreateBitmapSourceFromHBitmap(IntPtr bitmap, IntPtr palette,
            System.Windows.Int32Rect sourceRect, System.Windows.Media.Imaging.BitmapSizeOptions sizeOptions)
            => new System.Windows.Media.Imaging.HBitmapSource { Handle = bitmap };
    }
}

namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
    }
}

namespace System.Windows
{
    public enum SizeToContent { Manual, Width, Height, WidthAndHeight }

    public class UIElement : System.Windows.Media.Visual
    {
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));

        public Visibility Visibility
        {
            get => (Visibility)GetValue(VisibilityProperty);
            set => SetValue(VisibilityProperty, value);
        }

        /// <summary>Visible, and shown on screen (a window: between ShowDialog and Close).</summary>
        public bool IsVisible => Visibility == Visibility.Visible && IsShown;

        /// <summary>Whether the element is part of something shown; an element on its own is not.</summary>
        protected virtual bool IsShown => false;

        public System.Windows.Media.Effects.Effect Effect { get; set; }

        public bool IsEnabled { get; set; } = true;
        /// <summary>Never raised: no element is shown (IsVisible stays false).</summary>
        public event DependencyPropertyChangedEventHandler IsVisibleChanged;

        /// <summary>Without a screen no element takes the keyboard focus.</summary>
        public bool Focus() => false;

        /// <summary>Nothing is drawn: the animation's final value is set at once.</summary>
        public void BeginAnimation(DependencyProperty dp, System.Windows.Media.Animation.AnimationTimeline animation)
        {
            if (animation is System.Windows.Media.Animation.DoubleAnimation d && d.To.HasValue)
                SetValue(dp, d.To.Value);
        }
    }

    public class UIPropertyMetadata : PropertyMetadata
    {
        public UIPropertyMetadata() { }
        public UIPropertyMetadata(object defaultValue) : base(defaultValue) { }
        public UIPropertyMetadata(PropertyChangedCallback propertyChangedCallback) : base(propertyChangedCallback) { }
        public UIPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback) : base(defaultValue, propertyChangedCallback) { }
    }

    public struct FontWeight
    {
        private readonly int _weight;
        internal FontWeight(int weight) { _weight = weight; }
        public int ToOpenTypeWeight() => _weight;
        public static bool operator ==(FontWeight left, FontWeight right) => left._weight == right._weight;
        public static bool operator !=(FontWeight left, FontWeight right) => left._weight != right._weight;
        public override bool Equals(object obj) => obj is FontWeight w && w._weight == _weight;
        public override int GetHashCode() => _weight;
    }

    public static class FontWeights
    {
        public static FontWeight Regular => new FontWeight(400);
        public static FontWeight Normal => new FontWeight(400);
        public static FontWeight SemiBold => new FontWeight(600);
        public static FontWeight Bold => new FontWeight(700);
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
        public static implicit operator Duration(TimeSpan timeSpan) => new Duration(timeSpan);
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class AnimationTimeline : DependencyObject
    {
        public Duration Duration { get; set; }
    }

    public class DoubleAnimation : AnimationTimeline
    {
        public DoubleAnimation() { }
        public DoubleAnimation(double fromValue, double toValue, Duration duration) { From = fromValue; To = toValue; Duration = duration; }
        public double? From { get; set; }
        public double? To { get; set; }
    }
}

namespace System.Windows.Media.Effects
{
    public abstract class Effect : DependencyObject
    {
    }

    public sealed class BlurEffect : Effect
    {
        public double Radius { get; set; } = 5.0;
    }
}

namespace System.Windows.Resources
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AssemblyAssociatedContentFileAttribute : Attribute
    {
        public AssemblyAssociatedContentFileAttribute(string relativeContentFilePath) { RelativeContentFilePath = relativeContentFilePath; }
        public string RelativeContentFilePath { get; }
    }
}
