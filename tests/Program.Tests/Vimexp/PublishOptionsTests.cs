using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using vim;
using vimexp;
using vimexp.Model;
using Xunit;

namespace Program.Tests.Vimexp
{
    public class PublishOptionsTests
    {
        [Fact]
        public void PublishAndAdvancedOptionsSerialiseAndReadBack()
        {
            var ep = new ExportParams { persistent_options = new PersistentExportOptions() };
            ep.render_appearance = true;
            ep.lines = true;
            var advanced = AdvancedPublishOptions.RevitImportAdvancedOptions;
            var noNested = advanced.First(o => o.PropertyName == nameof(PersistentExportOptions.rvt_no_nested_link_instancing));
            noNested.SetValue(ep, true); // as the settings dialog sets it

            var publish = new[] { PublishOptions.PublishTextures, PublishOptions.PublishLines };
            var bytes = PublishOptionsSerializer.Serialize(publish, advanced, ep);

            var read = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(bytes);
            Assert.True(read[nameof(ExportParams.render_appearance)].GetBoolean());
            Assert.True(read[nameof(ExportParams.lines)].GetBoolean());
            Assert.True(read[noNested.PropertyName].GetBoolean());
            Assert.True(noNested.GetValue(ep));
            // Options the import skips are not written.
            foreach (var skipped in AdvancedPublishOptions.SkipImportAdvancedOptions)
                Assert.False(read.ContainsKey(skipped.PropertyName));
        }

        [Fact]
        public void ANameUsedTwiceGivesNoDocumentRatherThanPartialJson()
        {
            var ep = new ExportParams { persistent_options = new PersistentExportOptions() };
            var bytes = PublishOptionsSerializer.Serialize(new[] { PublishOptions.PublishTextures, PublishOptions.PublishTextures }, null, ep);
            Assert.Empty(bytes);
        }
    }
}
