using System;
using amazon.lib;
using BribeRo;
using ralveto.db;
using Xunit;

namespace Program.Tests.Share
{
    // The import side: an import record as the share master stores it after a
    // scheduled import (result = (int)resInfo.res, the four durations as ticks) becomes a row of the
    // import history: its status, icon and start time.
    public class ImportHistoryTests
    {
        static Import Record(Result res) => new Import
        {
            date = new DateTime(2026, 12, 13, 12, 0, 0),
            cad_file_path = @"C:\models\tower.rvt",
            model_name = "tower",
            project_title = "Site A",
            result = (int)res,
            update_time = TimeSpan.FromMinutes(1).Ticks,
            export_time = TimeSpan.FromMinutes(2).Ticks,
            convert_time = TimeSpan.FromMinutes(3).Ticks,
            commit_time = TimeSpan.FromMinutes(4).Ticks,
        };

        [Fact]
        public void FinishedImportShowsEndedAtItsStart()
        {
            var t = new UITask(Record(Result.Ok));
            Assert.Equal(UITask.Status.Ended, t.status);
            Assert.True(t.isIconOk);
            Assert.Equal(new DateTime(2026, 12, 13, 11, 50, 0), t.date);
            Assert.Equal("tower -> Site A", t.title);
        }

        [Theory]
        [InlineData(Result.UserCancel, UITask.Status.UserCanceled)]
        [InlineData(Result.Offline, UITask.Status.OfflineCanceled)]
        [InlineData(Result.Exception, UITask.Status.ErrorAccessDenied)]
        [InlineData(Result.WrongVersion, UITask.Status.ErrorVersion)]
        [InlineData(Result.DBError, UITask.Status.ErrorCanceled)]
        public void ResultsMapToHistoryStatuses(Result res, UITask.Status expected)
        {
            Assert.Equal(expected, new UITask(Record(res)).status);
        }
    }
}
