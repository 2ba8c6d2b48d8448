/*
 * Contract for turning a DateTime into display text for date filtering.
 */
using System;

namespace ui6.Date.Filter
{
    public interface IDateDataFormatter
    {
        string Format(DateTime date);
    }
}
