/*
 * Event arguments carrying the two bounds of a date interval, fixed at construction and stored as
 * given without checking their order.
 */
using System;

namespace SharedGui.Data
{
    public class DatesFilterChangedArgs : EventArgs
    {
        public DatesFilterChangedArgs(DateTime intervalMinDate, DateTime intervalMaxDate)
        {
            IntervalMinDate = intervalMinDate;
            IntervalMaxDate = intervalMaxDate;
        }

        public DateTime IntervalMinDate { get; }
        public DateTime IntervalMaxDate { get; }
    }
}
