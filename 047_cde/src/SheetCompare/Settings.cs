/*
 * Compare view settings: a mode plus a point offset. Each ModeSettings constructor sets either an
 * overlay colour mode or a single-sheet mode and leaves the other null, while
 * default(ModeSettings) has both null.
 */
using aux;
using JetBrains.Annotations;
using UnityEngine;

namespace SheetCompare
{
    public struct Settings
    {
        public readonly ModeSettings modeSettings;
        public readonly Vector2 offsetPoints;

        public Settings(ModeSettings settings, Vector2 offsetPoints)
        {
            this.modeSettings = settings;
            this.offsetPoints = offsetPoints;
        }
    }

    public struct ModeSettings
    {
        [CanBeNull] public readonly Colors? colors;

        [CanBeNull] public readonly MODE_SINGLE? single;

        public ModeSettings(Colors colors)
        {
            this.colors = colors;
            single = null;
        }

        public ModeSettings(MODE_SINGLE showFirstTrueSecondFalse)
        {
            this.colors = null;
            this.single = showFirstTrueSecondFalse;
        }


        /// <summary>
        /// The overlay mode A_100_100_B.
        /// </summary>
        public static ModeSettings Default => new ModeSettings(Colors.A_100_100_B);
    }
}
