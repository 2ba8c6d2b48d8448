using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Evvirel.Clashes;
using OfficeOpenXml;
using Xunit;

namespace Program.Tests.Share
{
    // The clash export of 042 — the plug-in side drives 042's IExportSupporter
    // (StartToExcel, AppendData batches, FinalizeExport) and a workbook with the rows comes out.
    public class ExcelExportTests
    {
        static IExportSupporter NewExporter() =>
            (IExportSupporter)Activator.CreateInstance(typeof(BribeRo.DateTimeExtensions).Assembly.GetType("BribeRo.ExcelExporter"), true);

        [Fact]
        public void ClashExportWritesTestsGroupsAndClashRows()
        {
            var path = Path.Combine(Path.GetTempPath(), "share_clashes_" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                var ex = NewExporter();
                Assert.Equal(ExportProtocolStatus.Started, ex.StartToExcel(new StartArgs { Path = path }).Status);
                var r = ex.AppendData(new AppendDataToExportArgs
                {
                    Tests = new List<SClashesTestWrapper> { new SClashesTestWrapper { TestName = "Pipes vs walls", ClashesCount = 2 } },
                    Groups = new List<SGroupWrapper> { new SGroupWrapper { TestName = "Pipes vs walls", Guid = "g1", GroupName = "Level 1" } },
                });
                Assert.Equal(ExportProtocolStatus.ReadyForNext, r.Status);
                ex.AppendData(new AppendDataToExportArgs
                {
                    Clashes = new List<SClashWrapper>
                    {
                        new SClashWrapper { ParentGroupGuid = "g1", ClashName = "Clash 1", ClashNumber = 1, ClashingStatus = ClashStatus.Clashing },
                        new SClashWrapper { ParentGroupGuid = "g1", ClashName = "Clash 2", ClashNumber = 2, ClashingStatus = ClashStatus.Approved },
                    }
                });
                var done = ex.FinalizeExport(new amazon.lib.Void());
                Assert.True(done.Result == Result.OK, done.ErrorMessage);

                using (var package = new ExcelPackage(new FileInfo(path)))
                {
                    var sheets = package.Workbook.Worksheets.ToList();
                    Assert.Equal(3, sheets.Count); // tests, groups, clashes
                    Assert.Equal(2, sheets[0].Dimension.End.Row);   // header + 1 test
                    Assert.Equal(2, sheets[1].Dimension.End.Row);   // header + 1 group
                    Assert.Equal(3, sheets[2].Dimension.End.Row);   // header + 2 clashes
                    Assert.Contains(sheets[2].Cells[2, 1, 3, sheets[2].Dimension.End.Column].Select(c => c.Text), t => t == "Clash 2");
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void DuplicateGroupGuidIsAnErrorAndNoWorkbookIsSaved()
        {
            var path = Path.Combine(Path.GetTempPath(), "share_clashes_" + Guid.NewGuid().ToString("N") + ".xlsx");
            var ex = NewExporter();
            ex.StartToExcel(new StartArgs { Path = path });
            ex.AppendData(new AppendDataToExportArgs { Groups = new List<SGroupWrapper> { new SGroupWrapper { Guid = "g" }, new SGroupWrapper { Guid = "g" } } });
            var done = ex.FinalizeExport(new amazon.lib.Void());
            Assert.Equal(Result.ERROR, done.Result);
            Assert.False(File.Exists(path));
        }
    }
}
