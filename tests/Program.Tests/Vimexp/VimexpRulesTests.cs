using System;
using System.Collections.Generic;
using vim;
using vimexp;
using vimexp.Model;
using Xunit;

namespace Program.Tests.Vimexp
{
    public class VimexpRulesTests
    {
        [Fact]
        public void ImportTypeComesFromTheFilesExtension()
        {
            // As the scheduler's import dialog and EntityExport pass it: Path.GetExtension, any case.
            Assert.Equal(ImportTypes.ImportGLTF, ImportTypesConverter.GetImportType(System.IO.Path.GetExtension("site/MODEL.GLB")));
            Assert.Equal(ImportTypes.ImportFaroLas, ImportTypesConverter.GetImportType(".laz"));
            Assert.Equal(ImportTypes.None, ImportTypesConverter.GetImportType(".dwg"));
            Assert.Equal(HostApp.Id.ImportRVM, ImportTypesConverter.GetHostAppIdByImportType(ImportTypes.ImportRVM));
        }

        [Fact]
        public void AnImportTypeWithoutOptionsSerialisesToNothing()
        {
            Assert.Empty(PublishOptionsSerializer.Serialize(ImportTypes.None, new ExportParams()));
            Assert.False(PublishOptions.IsPublishOptionAvailable(ImportTypes.ImportGLTF, PublishOptions.PublishLines));
            Assert.True(PublishOptions.IsPublishOptionAvailable(ImportTypes.ImportGLTF, PublishOptions.PublishTextures));
        }

        [Fact]
        public void DefaultExportParamsRefuseAnUndefinedCad()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => DefaultExportParams.CreateWithoutPersistent(HostApp.Id.Undefined));
            var ep = DefaultExportParams.CreateWithoutPersistent(HostApp.Id.Sketchup);
            Assert.True(ep.render_appearance);
            Assert.True(ep.model3d);
        }

        [Fact]
        public void ARestartedExportRestoresTheRequestedParamsFromTheStateFile()
        {
            // As the export supervisor does: the request's params go into the state file, and a new
            // process reading the file gives them back when the export ends.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "exportstate_" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                var state = new ExportStateFile(dir);
                state.setFromParams(new ExportParams { model3d = true, views = true, sheets = true });
                state.SetModel3D();

                var restored = new ExportParams();
                new ExportStateFile(dir).restoreParams(restored);
                Assert.True(restored.model3d && restored.views && restored.sheets);
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }

        [Fact]
        public void HostAppNamesStayTheirOwn()
        {
            Assert.Equal("ImportFBX", HostApp.IdToString(HostApp.Id.ImportFBX));
            Assert.Equal("Import12d", HostApp.IdToString(HostApp.Id.Import12d));
            Assert.Equal("ImportRVM", HostApp.IdToString(HostApp.Id.ImportRVM));
        }
    }
}
