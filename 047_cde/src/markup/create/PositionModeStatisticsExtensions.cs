/*
 * Builds a one-entry statistics dictionary keyed "issueCreatedOn": "Undefined" when null, "3D" for
 * Mode3D, otherwise "2D", which also covers MovingAndRotating.
 */
using System.Collections.Generic;

namespace markup.create
{
    public static class PositionModeStatisticsExtensions
    {
        public static Dictionary<string, string> GetMarkupModeStatisticsData(this OpenData.PositionMode? positionMode)
        {
            return new Dictionary<string, string>
            {
                { "issueCreatedOn", $"{(!positionMode.HasValue ? "Undefined" : positionMode.Value == OpenData.PositionMode.Mode3D ? "3D" : "2D")}" }
            };
        }
    }
}
