/*
 * Offers the scene builder's areas as choices, or an empty list without a scene builder, and
 * matches a single clash when any selected area's name equals its area caption.
 */
using static SceneBuilder;
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.ResultsPanel
{
    public class AreaCoreFilter : ClashPropCoreFilter<RoomData>
    {
        public override IEnumerable<RoomData> GetAllDatas()
        {
            return Instance == null ? new List<RoomData>() : Instance.Areas;
        }

        protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
        {
            var spaceName = singleClash.AreaCaption;
            return selectedDatas.Any(x => x.Name == spaceName);
        }
    }
}
