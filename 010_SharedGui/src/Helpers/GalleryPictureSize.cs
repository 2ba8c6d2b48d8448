/*
 * Keeps a gallery picture's width, its index in a fixed ladder of seven sizes and a derived height
 * in step. Setting Width recomputes Height and snaps WidthIndex to the nearest ladder step;
 * changing WidthIndex writes that step's width back to Width, which runs the width callback once
 * more.
 */
using System.Linq;
using System.Windows;

namespace SharedGui.Helpers
{
    public class GalleryPictureSize : DependencyObject
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(
            nameof(Width), typeof(int), typeof(GalleryPictureSize), new PropertyMetadata(0, WidthChanged));

        public static readonly DependencyProperty WidthIndexProperty = DependencyProperty.Register(
            nameof(WidthIndex), typeof(int), typeof(GalleryPictureSize), new PropertyMetadata(0, WidthIndexChanged));

        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(
            nameof(Height), typeof(int), typeof(GalleryPictureSize));

        /// <summary>
        /// Ascending pixel widths; WidthIndex runs from 0 to 6.
        /// </summary>
        private static int[] ItemSize { get; } = {64, 96, 128, 192, 256, 384, 512};

        public int Width
        {
            get => (int) GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }

        public int WidthIndex
        {
            get => (int) GetValue(WidthIndexProperty);
            set => SetValue(WidthIndexProperty, value);
        }

        public int Height
        {
            get => (int) GetValue(HeightProperty);
            set => SetValue(HeightProperty, value);
        }

        private static void WidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = (GalleryPictureSize) d;
            var width = obj.Width;
            // Height keeps a 151:248 ratio, truncated: width 256 gives 155.
            obj.Height = (int) (width * 151d / 248d);
            if (width <= ItemSize[0])
            {
                obj.WidthIndex = 0;
                return;
            }

            if (width >= ItemSize.Last())
            {
                obj.WidthIndex = ItemSize.Length - 1;
                return;
            }

            // Finds the step interval holding the width and picks the nearer end, ties going up:
            // 150 gives index 2 (128), 160 gives index 3 (192).
            for (var i = 1; i < ItemSize.Length; i++)
            {
                var l = width - ItemSize[i - 1];
                var r = ItemSize[i] - width;
                if (l > 0 && r >= 0)
                {
                    obj.WidthIndex = l < r ? i - 1 : i;
                    return;
                }
            }
        }

        private static void WidthIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = (GalleryPictureSize) d;
            // An index outside 0 to 6 throws here.
            obj.Width = ItemSize[obj.WidthIndex];
        }
    }
}
