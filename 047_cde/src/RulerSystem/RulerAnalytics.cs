/*
 * Records one ruler session for analytics. StartRulerUsage resets the clock and the list and must
 * be called first, because StrategyUsed adds to that list. FinishRulerUsage reports the elapsed
 * seconds together with the recorded strategy names.
 */
using System;
using System.Collections.Generic;
using vim;

namespace RulerSystem
{
    public static class RulerAnalytics
    {
        private static List<string> usedStrategies;
        private static string lastUsedStrategy;
        private static DateTime startTime;

        public static void StartRulerUsage()
        {
            startTime = DateTime.UtcNow;
            lastUsedStrategy = null;
            usedStrategies = new List<string>();
        }

        /// <summary>
        /// Only adds a name when it differs from the previous one. For example, A, A, B, A is
        /// recorded as [A, B, A].
        /// </summary>
        public static void StrategyUsed(RulerStrategy strategy)
        {
            var name = strategy.AnalyticName;
            if (string.IsNullOrEmpty(lastUsedStrategy) || lastUsedStrategy != name)
            {
                usedStrategies.Add(name);
                lastUsedStrategy = name;
            }
        }

        public static void FinishRulerUsage()
        {
            // Seconds since StartRulerUsage, as a fixed-point string.
            var durationStr = (DateTime.UtcNow - startTime).TotalSeconds.ToString("F");

            Statistics.AddStat(StatActionType.RulerUsage, new Dictionary<string, string>()
            {
                { "duration", durationStr },
            }, ("ruler_type", usedStrategies));
        }
    }
}
