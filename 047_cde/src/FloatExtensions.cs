// Written from its callers (the mouse/keyboard/walk sensitivity sliders): maps a value linearly
// from one range onto another, e.g. 5.Remap(0, 10, 100, 200) = 150.
public static class FloatExtensions
{
    public static float Remap(this float value, float fromMin, float fromMax, float toMin, float toMax)
    {
        return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
    }
}
