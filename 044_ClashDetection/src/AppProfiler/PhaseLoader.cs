/*
 * Supplies phase entries that hold only a name. LoadPhases builds a new list on each call,
 * containing two entries with default names.
 */
using System.Collections.Generic;

namespace AppProfiler {
    public struct PhaseData {
        public string Name;

        public PhaseData(string Name) {
            this.Name = Name;
        }
    }

    public static class PhaseLoader {
        private static bool hasPhases;

        public static bool HasPhases { get { return hasPhases; } }

        public static List<PhaseData> LoadPhases() {
            return new List<PhaseData>() {
                new PhaseData("Default phase 1"),
                new PhaseData("Default phase 2")
            };
        }
    }
}
