/*
 * Extension helpers on the compare Colors mode: whether a mode can be mirrored, which side it
 * favours, the mirrored mode, and the alpha each side is drawn with.
 */
using UnityEngine;
using aux;

namespace SheetCompare
{
    public static class Helper
    {
        public const int MAX_COLORS = 4;

        /// <summary>
        /// Alpha for the side drawn at half strength.
        /// </summary>
        private const float COLMAPE_COLOR_MIDDLE_APLHA = 0.4f;

        public static bool CanSwitch(this Colors colors)
        {
            return colors != Colors.A_100_100_B;
        }

        public static bool IsFirstMoreOrEqual(this Colors colors)
        {
            return colors switch
            {
                Colors.A_100_100_B => true,
                Colors.A_100_50_B => true,
                Colors.A_100_0_B => true,
                _ => false
            };
        }

        public static Colors Switch(this Colors colors)
        {
            if (colors.CanSwitch())
            {
                // Mirrors the ordinal as MAX_COLORS minus the value, so ordinal 1 becomes 3 and
                // ordinal 0 becomes 4.
                return EnumUtil.FromInt(MAX_COLORS - (int)colors, Colors.A_100_100_B);
            }

            return colors;
        }

        /// <summary>
        /// The first side fades to 0.4 in A_50_100_B and vanishes in A_0_100_B, and the second side
        /// does the same in the mirrored modes; every other mode draws at full opacity.
        /// </summary>
        public static float GetCompareColorAlpha(this Colors eColor, bool first)
        {
            if (first)
            {
                if (eColor == Colors.A_50_100_B)
                {
                    return COLMAPE_COLOR_MIDDLE_APLHA;
                }

                if (eColor == Colors.A_0_100_B)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (eColor == Colors.A_100_50_B)
                {
                    return COLMAPE_COLOR_MIDDLE_APLHA;
                }

                if (eColor == Colors.A_100_0_B)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
        }
    }
}
