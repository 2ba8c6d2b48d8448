// Written from its callers: the eHeaderGestureConsumer values they name.
global using eHeaderGestureConsumer = ClashDetection.ResultsPanel.eHeaderGestureConsumer;

namespace ClashDetection.ResultsPanel
{
    public enum eHeaderGestureConsumer
    {
        HeaderBody,
        HeaderBorder,
        No,
        None,
    }
}
