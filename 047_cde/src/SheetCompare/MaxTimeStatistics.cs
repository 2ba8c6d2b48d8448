/*
 * Totals time per compare mode and, on SendAndClear, reports only the mode with the largest total
 * before resetting.
 */
using System.Collections.Generic;
using vim;

namespace SheetCompare
{
    public class MaxTimeStatistics
    {
        private Dictionary<int, float> mode2time = new Dictionary<int, float>();

        public void Collect(ModeSettings mode, float deltaTime)
        {
            // A mode with neither field set is not recorded.
            if (mode.colors.HasValue)
            {
                var asInt = (int)mode.colors.Value;
                Collect(asInt, deltaTime);
            }
            else if (mode.single.HasValue)
            {
                // Single modes are shifted past MAX_COLORS so their keys differ from colour keys;
                // single ordinal 0 becomes key 5.
                var asInt = (int)mode.single.Value + Helper.MAX_COLORS + 1;
                Collect(asInt, deltaTime);
            }
        }

        private void Collect(int modeInt, float deltaTime)
        {
            if (!mode2time.ContainsKey(modeInt))
            {
                mode2time[modeInt] = 0;
            }

            mode2time[modeInt] += deltaTime;
        }


        public void SendAndClear()
        {
            if (mode2time.Count > 0)
            {
                var maxMode = -1;
                var maxTime = -1f;

                foreach (var modeInt in mode2time.Keys)
                {
                    var time = mode2time[modeInt];
                    // Strict comparison, so on a tie the first key enumerated wins.
                    if (time > maxTime)
                    {
                        maxTime = time;
                        maxMode = modeInt;
                    }
                }

                Statistics.AddStat(
                    StatActionType.SHEET_COMPARE_TIME,
                    new Dictionary<string, string>
                    {
                        { "mode", maxMode.ToString() },
                        { "time", maxTime.ToString("F2") }
                    });

                mode2time.Clear();
            }
        }
    }
}
