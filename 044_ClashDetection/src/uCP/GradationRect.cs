/*
 * Builds the four corner colors of a GradationUI from a base color and two axis choices. Setting
 * Color stores the color and rebuilds the corners. The X axis paints the left edge black and the
 * right edge red, green, blue or the base color. The Y axis then does the same from the bottom
 * edge to the top edge.
 */
using UnityEngine;

namespace uCP
{
    [AddComponentMenu("uCP/Gradation Rect")]
    public class GradationRect : GradationUI
    {

        public ColorAxis X_Axis;

        public ColorAxis Y_Axis;

        Color _color;
        public Color Color
        {
            get { return _color; }
            set { _color = value; UpdateUIC(_color); }
        }

        protected override void Awake()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            base.Awake();
        }

        public virtual void UpdateUIC(Color color)
        {
            if (!useAlpha) color.a = 1f;
            Color[] cols = new Color[] { color, color, color, color };
            bool updateFlag = false;
            // Corners follow GradationUI's blend: 0 is bottom-left, 1 top-left, 2 top-right and 3
            // bottom-right.
            switch (X_Axis)
            {
                case ColorAxis.Red:
                    cols[0] = cols[1] = Color.black;
                    cols[2] = cols[3] = Color.red;
                    updateFlag = true;
                    break;
                case ColorAxis.Green:
                    cols[0] = cols[1] = Color.black;
                    cols[2] = cols[3] = Color.green;
                    updateFlag = true;
                    break;
                case ColorAxis.Blue:
                    cols[0] = cols[1] = Color.black;
                    cols[2] = cols[3] = Color.blue;
                    updateFlag = true;
                    break;
                case ColorAxis.Value:
                    cols[0] = cols[1] = Color.black;
                    updateFlag = true;
                    break;
            }
            // Y runs second, so it wins on shared corners. With both axes set to Value, only the
            // top-right corner keeps the base color and the rest are black.
            switch (Y_Axis)
            {
                case ColorAxis.Red:
                    cols[0] = cols[3] = Color.black;
                    cols[1] = cols[2] = Color.red;
                    updateFlag = true;
                    break;
                case ColorAxis.Green:
                    cols[0] = cols[3] = Color.black;
                    cols[1] = cols[2] = Color.green;
                    updateFlag = true;
                    break;
                case ColorAxis.Blue:
                    cols[0] = cols[3] = Color.black;
                    cols[1] = cols[2] = Color.blue;
                    updateFlag = true;
                    break;
                case ColorAxis.Value:
                    cols[0] = cols[3] = Color.black;
                    updateFlag = true;
                    break;
            }
            // Hue, Saturation or Alpha on both axes changes nothing, and the redraw is skipped.
            if (updateFlag)
            {
                colors = cols;
                UpdateColors();
            }
        }
    }
}
