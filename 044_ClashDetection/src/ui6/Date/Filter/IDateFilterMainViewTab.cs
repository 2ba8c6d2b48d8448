/*
 * Main date filter tab that reports rule selection, calendar requests and height changes by events
 * and takes the chosen date back through PassDateFromCalendar.
 */
using System;

using Date.Filter;

namespace ui6.Date.Filter
{
    public interface IDateFilterMainViewTab : IDateFilterRuleView
    {
        event Action OnInvalidRuleSelected;
        event Action<IDateFilterRule> OnRuleSelected;
        event Action<DateTime?> OnCalendarCalled;
        event Action<float> OnHeightUpdated;

        float Height { get; }

        void PassDateFromCalendar(DateTime? dateTimeMaybe);
        void Clear();
        void Show(); 
        void Hide(); 
    }

}
