/*
 * Shows the day before the given date by passing it to an inner formatter; for example, an end
 * bound of March 10 is shown as March 9.
 */
using System;

namespace ui6.Date.Filter {

    public class DateDataFormatterNotIncludingLastDay : IDateDataFormatter {

        private readonly IDateDataFormatter innerFormatter;

        public DateDataFormatterNotIncludingLastDay(IDateDataFormatter innerFormatter) {
            this.innerFormatter = innerFormatter;
        }

        public string Format(DateTime dt) {
            return innerFormatter.Format(dt.AddDays(-1));
        }
    }

}
