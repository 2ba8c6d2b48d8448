using System;

namespace ClashDetection.TestPanel.Info
{
    /// <summary>
    /// The view of one clash-test setting with an edit button and an expander: the controller shows
    /// it, refreshes it with its data and listens to its clicks and ticks.
    /// </summary>
    public interface ISingleEditFieldView<in VIEW_DATA> : info.IRefreshableBy<VIEW_DATA>
    {
        event Action OnEditClick;
        event Action OnExpandClick;
        event Action OnTick;
        bool Visible { get; set; }
    }
}
