// The viewer's date filters (047 Date.Filter.DateFilterLogic): a date matches a rule's days from its
// first day up to, not including, its last; dates stored without a kind are UTC and compared in local time.
extern alias viewer;
using System;
using Xunit;
using DateFilterLogic = viewer::Date.Filter.DateFilterLogic;
using DateDataUnits = viewer::DateDataUnits;
using DerivativeDateData = viewer::Date.DerivativeDateData;

namespace Program.Tests.Viewer
{
    public class DateFilterLogicTests
    {
        static readonly DateTime March5 = new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Local);
        static readonly DateTime March6 = March5.AddDays(1);

        [Fact]
        public void A_date_matches_from_the_first_day_up_to_the_last()
        {
            Assert.True(DateFilterLogic.MatchFilter(March5.AddHours(13), March5, March6));
            Assert.False(DateFilterLogic.MatchFilter(March6, March5, March6));
            Assert.False(DateFilterLogic.MatchFilter(March5.AddMinutes(-1), March5, March6));
        }

        [Fact]
        public void A_date_without_a_kind_is_read_as_UTC()
        {
            var noonUtc = DateTime.SpecifyKind(March5.AddHours(12).ToUniversalTime(), DateTimeKind.Unspecified);
            Assert.True(DateFilterLogic.MatchFilter(noonUtc, March5, March6));
        }

        [Fact]
        public void Without_bounds_only_a_missing_date_matches_and_equal_bounds_match_that_instant()
        {
            Assert.True(DateFilterLogic.MatchFilter(null, null, null));
            Assert.False(DateFilterLogic.MatchFilter(March5, null, null));
            Assert.False(DateFilterLogic.MatchFilter(null, March5, March6));
            Assert.True(DateFilterLogic.MatchFilter(March5, March5, March5));
            Assert.False(DateFilterLogic.MatchFilter(March5.AddHours(1), March5, March5));
            Assert.True(DateFilterLogic.MatchFilter(March5.AddYears(5), March5, null));
        }

        [Fact]
        public void A_relative_week_starts_on_the_Monday_of_the_days_own_week()
        {
            var sunday10 = March5.AddDays(5);
            Assert.Equal(March5.AddDays(-1), DerivativeDateData.CalculateValue(sunday10, DateDataUnits.Weeks, 0));
        }
    }
}
