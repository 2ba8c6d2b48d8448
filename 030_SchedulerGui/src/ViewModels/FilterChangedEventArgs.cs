using System;

namespace Scheduler.Gui.ViewModels
{
    /// <summary> Raised by <see cref="FilterViewModel.Changed"/> with the new filter snapshot. </summary>
    public class FilterChangedEventArgs : EventArgs
    {
        public FilterChangedEventArgs(FilterData data) => Data = data;

        public FilterData Data { get; }
    }
}
