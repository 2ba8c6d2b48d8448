/*
 * Records usage statistics for the clash result and clash test list filters. Each method skips
 * NONE, builds a dictionary of string parameters keyed by the private constants, and passes it to
 * Statistics.AddStat under its own action type.
 */
using System.Text.Json.Nodes;
using System.Collections.Generic;
using ClashDetection.ResultsPanel;

namespace ClashDetection
{
    public static class FilterStatUtil
    {
        
        #region ClashResult List Filter

        public static void LogClashResultUsageStat(FilterClashResultStatType statType, ClashResultFilterScope scope = ClashResultFilterScope.Groups)
        {
            if (statType == FilterClashResultStatType.NONE)
                return;

            // With the default scope, the parameters are FilterBy set to the stat type's name and
            // ApplyTo set to "Groups".
            var statValue = new Dictionary<string, string>
            {
                {StatTypeParamKey, statType.ToString() },
                {ScopeParamKey, scope.ToString() }
            };
            
            Statistics.AddStat(vim.StatActionType.FilterClashResult, statValue);
        }
        #endregion
        
        #region ClashTest List Filter
        
        public static void LogClashTestUsageStat(FilterClashTestStatType statType)
        {
            if (statType == FilterClashTestStatType.NONE)
                return;

            // Clash test stats carry only FilterBy, without a scope.
            var statValue = new Dictionary<string, string>
            {
                {StatTypeParamKey, statType.ToString() }
            };

            Statistics.AddStat(vim.StatActionType.FilterClashTest, statValue);
        }
        
        #endregion
        
        
        #region Private
        
        /// <summary>
        /// These keys become the parameter names stored with each stat.
        /// </summary>
        private const string StatTypeParamKey = "FilterBy";
        private const string ScopeParamKey = "ApplyTo";

        #endregion

    }
}
