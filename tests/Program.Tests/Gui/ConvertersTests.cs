using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Scheduler.Gui.Converters;
using SharedGui.Converters;
using vim;
using Xunit;
using R = PellaTia.Resources;

namespace Program.Tests.Gui
{
    /// <summary>The converters the scheduler and export screens bind through give what the views show.</summary>
    public class ConvertersTests
    {
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        [Fact]
        public void DurationShowsFromTheFirstNonZeroPartDown()
        {
            var converter = new TimeSpanToStringConverter();

            var text = converter.Convert(new TimeSpan(0, 1, 0, 5), typeof(string), null, Culture);

            var expected = string.Format(R.Scheduler_TimeFormatForDuration_Hours, 1)
                + string.Format(R.Scheduler_TimeFormatForDuration_Minutes, 0)
                + string.Format(R.Scheduler_TimeFormatForDuration_Seconds, 5);
            Assert.Equal(expected.Trim(), text);
            Assert.Equal("", converter.Convert(TimeSpan.Zero, typeof(string), null, Culture));
            Assert.Equal("7", converter.Convert(7, typeof(string), null, Culture));
        }

        [Fact]
        public void VisibilityFollowsBooleansAndEnumValues()
        {
            Assert.Equal(Visibility.Visible, new BooleanToVisibilityConverter().Convert(true, null, null, Culture));
            Assert.Equal(Visibility.Collapsed, new BooleanToVisibilityConverter().Convert(null, null, null, Culture));

            var any = new MultiBooleanToVisibilityConverter { CheckType = MultiBooleanCheckType.Any };
            Assert.Equal(Visibility.Visible, any.Convert(new object[] { false, true }, null, null, Culture));
            Assert.Equal(Visibility.Collapsed, new MultiBooleanToVisibilityConverter().Convert(new object[] { false, true }, null, null, Culture));

            var byEnum = new EnumToVisibilityConverter();
            Assert.Equal(Visibility.Visible, byEnum.Convert(ExportType.VIA_IFC4, null, "VIA_IFC2X3|VIA_IFC4", Culture));
            Assert.Equal(Visibility.Collapsed, byEnum.Convert(ExportType.Direct, null, "VIA_IFC4", Culture));
            Assert.Equal(Visibility.Collapsed, byEnum.Convert(ExportType.Direct, null, null, Culture));
        }

        [Fact]
        public void RadioButtonWritesBackOnlyWhenChecked()
        {
            var converter = new RadioButtonConverter();

            Assert.Equal(true, converter.Convert(ExportType.Direct, null, "direct", Culture));
            Assert.Equal(ExportType.VIA_IFC4, converter.ConvertBack(true, typeof(ExportType), "VIA_IFC4", Culture));
            Assert.Same(System.Windows.Data.Binding.DoNothing, converter.ConvertBack(false, typeof(ExportType), "VIA_IFC4", Culture));
        }

        private sealed class DayGroup : CollectionViewGroup
        {
            public DayGroup(object name) : base(name) { }
            public override bool IsBottomLevel => true;
        }

        [Fact]
        public void UpcomingRunsAreHeadedByTheirDayAndTodayIsNamed()
        {
            var converter = new CollectionViewGroupToUpcomingGroupNameConverter();
            var ui = new CultureInfo(CultureInfo.CurrentUICulture.Name);
            var today = DateTime.Today.AddHours(15);
            var later = new DateTime(2031, 3, 4, 8, 0, 0);

            Assert.Equal(string.Format(R.Scheduler_UpcomingSchedule_TodayWithDate, today.ToString("dd MMMM yyyy", ui)),
                converter.Convert(new DayGroup(today), typeof(string), null, Culture));
            Assert.Equal(later.ToString("dddd, dd MMMM yyyy", ui), converter.Convert(new DayGroup(later), typeof(string), null, Culture));
            Assert.Equal("Paused", converter.Convert(new DayGroup("Paused"), typeof(string), null, Culture));
            Assert.Equal(5, converter.Convert(5, typeof(string), null, Culture));
        }

        [Fact]
        public void UnitsShowTheirLocalisedName()
        {
            var converter = new UnitsToLocStringNameConverter();

            Assert.Equal(R.Centimeters, converter.Convert(Units.Centimeters, null, null, Culture));
            Assert.Equal(R.Microinches, converter.Convert(Units.Microinches, null, null, Culture));
            Assert.Equal(R.Miles, converter.Convert("not a unit", null, null, Culture));
        }
    }
}
