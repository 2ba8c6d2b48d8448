/*
 * Converts between three transparency levels, the alpha channel of a Color32 (a multiple of 64)
 * and a fractional transparency, and builds localized captions for each level.
 */
using aux;
using UnityEngine;

public static class TransparencyV5
{
  public enum Level
  {
    T_25 = 3,
    T_50 = 2,
    T_75 = 1
  };

  const float TRANSPARENCY_MULTIPLIER = 0.25f;
  public const Level DefaultSetting_TODO = Level.T_75;
  public const int LEVELS_COUNT = 3;

  public static Color32 Level2Color(Level level)
  {
    // T_75 (1) gives alpha 64, T_50 gives 128, and T_25 gives 192.
    byte alpha = (byte) ((int) level * 64);
    Color32 color = new Color32(0, 0, 0, alpha);
    return color;
  }

  public static Level Color2Level(Color32 color)
  {
    // Rounds alpha to the nearest level index, so alpha 100 becomes 2, which is T_50. T_50 is
    // passed as the fallback argument.
    return EnumUtil.FromInt(Mathf.RoundToInt(color.a / 64f), Level.T_50);
  }

  public static int Color2Bits(Color32 color)
  {
    // Clamped to 1..3, so alpha 0 gives 1 and alpha 255 (which rounds to 4) gives 3.
    var bits = Mathf.RoundToInt(color.a / 64f);
    if (bits > LEVELS_COUNT)
      bits = LEVELS_COUNT;
    else if (bits < 1)
      bits = 1;
    return bits;
  }

  public static float Bit2Transparency(int bits)
  {
    // Bits 1..3 map to 0.25, 0.5 and 0.75.
    return bits * TRANSPARENCY_MULTIPLIER;
  }

  public static string GetLocalizedResetTransparencyCaption()
  {
    return UserText.GetLocalizedString("Reset transparency");
  }

  public static string GetLocalizedTransparencyCaption(Level level)
  {
    var text = UserText.GetLocalizedString("transparency");
    switch (level)
    {
      case Level.T_25:
        return "25% " + text;
      case Level.T_50:
        return "50% " + text;
      case Level.T_75:
        return "75% " + text;
      default:
        // A value outside the enum is logged, and the bare word is returned without a percentage.
        Debug.LogError("unexpected value: " + level);
        return text;
    }
  }
}
