// Issue 17, job 3 (full-text search), its 032 half: the FTS store the viewer's FtsManager fills with
// element property text finds an element by a property value. (047's FtsManager itself does not
// compile yet, so the test goes through FtsConnectionFactory as FtsManager does.)
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FTS.Core;
using Xunit;

namespace Program.Tests.Viewer
{
    public class FtsSearchTests : IDisposable
    {
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), "fts_" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            try { File.Delete(dbPath); } catch (IOException) { }
        }

        private static FtsDoc Doc(string key, string text, long fingerprint = 1) => new FtsDoc(key, Encoding.UTF8.GetBytes(text), fingerprint);

        [Fact]
        public async Task Search_finds_the_element_by_a_property_value()
        {
            var fts = FtsConnectionFactory.Create(dbPath);
            await fts.AddOrUpdateAsync(new IFtsDocument[] {
                Doc("wall-1", "Basic Wall Material Concrete C30 Level 1"),
                Doc("door-7", "Single Door Material Oak Level 2"),
            });

            Assert.Equal(new[] { "door-7" }, (await fts.GetKeysByContentAsync("Oak")).ToArray());
            Assert.Equal(new[] { "wall-1" }, (await fts.GetKeysByContentAsync("Concrete")).ToArray());
            Assert.Empty(await fts.GetKeysByContentAsync("Steel"));
        }

        [Fact]
        public async Task Removed_or_updated_element_is_found_by_its_new_text_only()
        {
            var fts = FtsConnectionFactory.Create(dbPath);
            await fts.AddOrUpdateAsync(Doc("wall-1", "Material Concrete"));
            await fts.AddOrUpdateAsync(Doc("door-7", "Material Oak"));

            await fts.AddOrUpdateAsync(Doc("wall-1", "Material Brick", 2));
            await fts.RemoveByKeyAsync("door-7");

            Assert.Empty(await fts.GetKeysByContentAsync("Concrete"));
            Assert.Empty(await fts.GetKeysByContentAsync("Oak"));
            Assert.Equal(new[] { "wall-1" }, (await fts.GetKeysByContentAsync("Brick")).ToArray());
            var fingerprint = (await fts.GetAllFingerprintsAsync()).Single();
            Assert.Equal(("wall-1", 2L), (fingerprint.Uuid, fingerprint.Fingerprint));
        }
    }
}
