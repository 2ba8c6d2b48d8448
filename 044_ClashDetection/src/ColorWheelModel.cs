/*
 * Maps between colors and points on a unit disc. The angle picks the hue across three 120-degree
 * primary sectors, and the radius blends from white at the centre to a saturated color at the rim;
 * brightness is carried separately. color2Square and square2Color chain the private polar helpers
 * in each direction. A point outside the disc comes back as transparent white. createTexture
 * samples square2Color over a resolution-by-resolution grid into ring.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ColorWheelModel : MonoBehaviour
{
    public int resolution = 256;
    public Transform marker;

    float fieldSize = 64;

    /// <summary>
    /// Row-major samples written by createTexture, at index y*resolution+x.
    /// </summary>
    Color[] ring;

    public Color calculated = Color.white;

    // Planar color field is defined in terms of saturation & value in the color cone.
    // Only hue changes over the field.  These are (0,0) - (1,1) coordinate color functions.

    // Square to polar translation
    static void square2Polar(float x, float y, ref float ang, ref float rad)
    {
        // Atan2 returns -180..180, which is shifted into 0..360; for example, (0,-1) gives -90 and
        // then 270.
        rad = Mathf.Sqrt(x * x + y * y);
        ang = Mathf.Rad2Deg * Mathf.Atan2(y, x);
        if (ang < 0)
            ang += 360;
    }

    // Polar to square translation
    static void polar2Square(float ang, float rad, ref float x, ref float y)
    {
        x = rad * Mathf.Cos(Mathf.Deg2Rad * ang);
        y = rad * Mathf.Sin(Mathf.Deg2Rad * ang);
    }


    // Clamps a color to within the 0-1 range
    static void clampColor(ref Color c)
    {
        // Only the upper bound is clamped, and alpha is not touched.
        if (c.r > 1)
            c.r = 1;
        if (c.g > 1)
            c.g = 1;
        if (c.b > 1)
            c.b = 1;
    }


    // Ang is in degrees, rad goes from zero to one.
    static void polar2Color(float ang, float rad, ref Color col)
    {
        float frac;
        // Figure out the color primaries for the give angle
        if (ang < 30)   // Red heavy
        {
            frac = (ang + 90) / 120;
            col.b = (1 - frac);
            col.r = frac;
            col.g = 0;
        }
        else if (ang < 150)        // Green heavy
        {
            frac = (ang - 30) / 120;
            col.r = 1 - frac;
            col.g = frac;
            col.b = 0;
        }
        else if (ang < 270)   // Blue heavy
        {
            frac = (ang - 150) / 120;
            col.g = 1 - frac;
            col.b = frac;
            col.r = 0;
        }
        else
        {
            frac = (ang - 270) / 120;
            col.b = (1 - frac);
            col.r = frac;
            col.g = 0;
        }
        // Calculate the white scaling factor, brightness, and saturation for
        // the color as a whole.
        col = 1 * (rad * 2 * col + (1 - rad) * Color.white);
        clampColor(ref col);
    }


    // black to color is 100% brightnesss, zero saturation
    // white is 0% brightness and zero sat
    // basically, soak up whites until you're left with RGB
    static void color2Polar(Color col, ref float ang, ref float rad, ref float brightness)
    {
        float cmax, cmin, r, g, b;
        // The branch is chosen by channel ordering. The smallest channel is cmin (the white part)
        // and the largest is brightness. The remaining excesses place the angle inside the sector
        // that starts at 30, 150 or 270.
        ang = 0;
        cmax = 1;
        if (col.r > col.g)
        {
            if (col.g > col.b)
            {
                brightness = col.r;
                cmin = col.b;
                r = col.r - cmin;
                g = col.g - cmin;
                r = 2 * r - g;
                ang = 30;
                cmax = r + g;
                if (cmax > 0.001)
                    ang += g * 120 / cmax;
            }
            else
            {
                cmin = col.g;
                r = col.r - cmin;
                b = col.b - cmin;
                if (col.r > col.b)
                {
                    brightness = col.r;
                    r = 2 * r - b;
                }
                else
                {
                    brightness = col.b;
                    b = 2 * b - r;
                }
                // For example, pure red (1,0,0) lands here: r becomes 2, the angle is 270 +
                // 2*120/2 = 390, and that wraps to 30 below.
                ang = 270;
                cmax = r + b;
                if (cmax > 0.001)
                    ang += r * 120 / cmax;
            }
        }
        else if (col.b > col.r)
        {
            cmin = col.r;
            g = col.g - cmin;
            b = col.b - cmin;
            if (col.g > col.b)
            {
                brightness = col.g;
                g = 2 * g - b;
            }
            else
            {
                brightness = col.b;
                b = 2 * b - g;
            }
            ang = 150;
            cmax = g + b;
            if (cmax > 0.001)
                ang += b * 120 / cmax;
        }
        else
        {
            brightness = col.g;
            cmin = col.b;
            g = col.g - cmin;
            r = col.r - cmin;
            g = 2 * g - r;
            ang = 30;
            cmax = g + r;
            if (cmax > 0.001)
                ang += g * 120 / cmax;
        }

        // Grey has no hue. For example, (0.5,0.5,0.5) falls to the last branch with cmin equal to
        // brightness, giving radius 0, the centre.
        rad = 1 - cmin / brightness;

        if (ang > 360)
            ang -= 360;
    }

    /// <summary>
    /// Brightness is written through the ref, so callers that want only the position pass a
    /// throwaway.
    /// </summary>
    public static void color2Square(Color col, ref float x, ref float y, ref float brightness)
    {
        float ang = 0;
        float rad = 0;
        color2Polar(col, ref ang, ref rad, ref brightness);
        polar2Square(ang, rad, ref x, ref y);
    }

    public static Color square2Color(float x, float y)
    {
        float ang = 0, rad = 0;
        Color res = new Color();
        square2Polar(x, y, ref ang, ref rad);
        // Outside the unit disc the result is white with alpha 0, which the picker's alpha
        // tolerance then rejects.
        if (rad > 1.0f)
        {
            res.r = res.g = res.b = 1.0f;
            res.a = 0;
        }
        else
        {
            polar2Color(ang, rad, ref res);
            res.a = 1;
        }
        return res;
    }

    public float controlR;
    public float controlG;
    public float controlB;

    public float calcR;
    public float calcG;
    public float calcB;

    public float calcBrightness;

    // -------------------------------------------------- texture  --

    void createTexture()
    {
        int x, y;
        int w = resolution;
        int h = resolution;

        // With resolution 256 the step is 0.0078125, so column 0 samples -1 and column 128 samples
        // 0.
        float step = 2.0f / resolution;

        for (y = 0; y < h; y++)
        {
            for (x = 0; x < w; x++)
            {
                ring[y * h + x] = square2Color(-1 + x * step, -1 + y * step);
            }
        }
    }
}
