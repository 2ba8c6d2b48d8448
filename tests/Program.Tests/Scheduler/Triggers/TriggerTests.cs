using System;
using System.Linq;
using Scheduler.Library;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using TimeZoneConverter;
using Xunit;

namespace Program.Tests.Scheduler
{
    // New York moves its clocks from 02:00 to 03:00 on Sunday 8 March 2026 and back on Sunday 1 November.
    public class TriggerTests
    {
        static readonly TimeZoneInfo NewYork = TZConvert.GetTimeZoneInfo("America/New_York");

        // A schedule goes through the stored form (JSON in a TaskSchedule message) the way the service keeps it.
        static Schedule Stored(params ITaskTrigger[] triggers)
        {
            Constants.InitializeSerializerOptions(NewYork, false);
            var schedule = new Schedule { Enabled = true };
            schedule.Triggers.AddRange(triggers);
            return Assert.IsType<Schedule>(schedule.ToProto().ParseProto());
        }

        [Fact]
        public void TriggersKeepTheirWallClockTimeAcrossDaylightSavingChange()
        {
            var since = new DateTime(2026, 3, 6, 12, 0, 0);
            var until = new DateTime(2026, 3, 11, 0, 0, 0);

            var daily = Stored(new Weekly(new DateTime(2026, 3, 1), new[] { TimeSpan.FromHours(9) }, Constants.AllDays));
            Assert.Equal(new[] { 7, 8, 9, 10 }.Select(d => new DateTime(2026, 3, d, 9, 0, 0)), daily.GetNextTimes(since, until));

            var weekly = Stored(new Weekly(new DateTime(2026, 3, 1), new[] { new TimeSpan(2, 30, 0) }, DaysOfTheWeek.Sunday | DaysOfTheWeek.Tuesday));
            Assert.Equal(new[] { new DateTime(2026, 3, 8, 2, 30, 0), new DateTime(2026, 3, 10, 2, 30, 0) }, weekly.GetNextTimes(since, until));

            var once = Stored(new OneTime(new[] { new DateTime(2026, 3, 9, 8, 15, 0), new DateTime(2026, 3, 5, 8, 15, 0) }));
            Assert.Equal(new DateTime(2026, 3, 9, 8, 15, 0), once.ClosestTime(since));
            // The stored instant is the New York wall-clock time after the change (UTC-4).
            Assert.Equal(new DateTime(2026, 3, 9, 12, 15, 0), TimeZoneInfo.ConvertTimeToUtc(once.ClosestTime(since).Value, NewYork));

            // Every four weeks from Wednesday 14 October: 11 November is the next run, after the clocks go back.
            var monthly = new NWeekly(new DateTime(2026, 10, 14, 18, 0, 0), 4, DaysOfTheWeek.Wednesday);
            Assert.Equal(new DateTime(2026, 11, 11, 18, 0, 0), monthly.GetNextTime(new DateTime(2026, 10, 15)));
        }

        [Fact]
        public void BiWeeklySkipsTheOffWeekAndEndDateCapsTheRuns()
        {
            var biWeekly = new BiWeekly(new DateTime(2026, 3, 2), new[] { TimeSpan.FromHours(7) }, DaysOfTheWeek.Monday);
            var schedule = new Schedule { Enabled = true, EndDate = new DateTime(2026, 4, 1) };
            schedule.Triggers.Add(biWeekly);

            Assert.Equal(new[] { new DateTime(2026, 3, 16, 7, 0, 0), new DateTime(2026, 3, 30, 7, 0, 0) },
                schedule.GetNextTimes(new DateTime(2026, 3, 3), new DateTime(2026, 5, 1)));
        }

        // Wednesday 4 March is the reference date: Tuesday's 19:00 is before it, so the next run is
        // Wednesday's first time, 01:00.
        [Fact]
        public void BiWeeklyRunsAtTheFirstTimeOfTheDayAfterARejectedDay()
        {
            var biWeekly = new BiWeekly(new DateTime(2026, 3, 4), new[] { TimeSpan.FromHours(1), TimeSpan.FromHours(19) }, DaysOfTheWeek.Tuesday | DaysOfTheWeek.Wednesday);
            Assert.Equal(new DateTime(2026, 3, 4, 1, 0, 0), biWeekly.GetNextTime(new DateTime(2026, 3, 3, 8, 0, 0)));
        }

        [Fact]
        public void StoredNWeeklyScheduleKeepsItsTrigger()
        {
            var stored = Stored(new NWeekly(new DateTime(2026, 10, 14, 18, 0, 0), 4, DaysOfTheWeek.Wednesday));
            var nWeekly = Assert.IsType<NWeekly>(Assert.Single(stored.Triggers));
            Assert.Equal(new DateTime(2026, 11, 11, 18, 0, 0), nWeekly.GetNextTime(new DateTime(2026, 10, 15)));
        }

        [Fact]
        public void WeeklyWithoutTimesNeverRuns()
        {
            var weekly = new Weekly(new DateTime(2026, 3, 1), Array.Empty<TimeSpan>(), Constants.AllDays);
            Assert.Equal(Constants.Never, weekly.GetNextTime(new DateTime(2026, 3, 6)));
        }

        [Fact]
        public void ScheduleFromANewerVersionIsKeptUnreadAsNotSupported()
        {
            var proto = new TaskSchedule { Version = 1, TriggerDataJson = "{\"version\":7,\"enabled\":true}" };
            var parsed = Assert.IsType<NotSupportedTaskSchedule>(proto.ParseProto());
            Assert.Contains("7", parsed.FailureReason);
            Assert.Equal(proto.TriggerDataJson, ((NotSupportedTaskSchedule)parsed).ToProto().TriggerDataJson);
        }
    }
}
