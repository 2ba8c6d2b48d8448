// Written from its callers: a clash group of the results panel; filters walk its Children and mark
// the group itself filtered (ClashDetectionGroupDataWrapper).
namespace ClashDetection.ResultsPanel
{
    public interface IClashGroupData : IClashData
    {
    }
}
