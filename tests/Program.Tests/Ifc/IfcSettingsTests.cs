using System;
using System.IO;
using ExportToIFC;
using ExportToIFC.Common.Mapping;
using ralveto;
using Xunit;

namespace Program.Tests.Ifc
{
    [Collection("WorkingFolder")]
    public class IfcSettingsTests
    {
        // The options the settings window stores (registry flags under "ExportToIFC" and the
        // type-mapping file in the working folder) are what the export settings read back.
        [Fact]
        public void SavedOptionsAndMappingFileAreReadBackByTheExportSettings()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ifc_settings_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var saved = Utils.GlobalConfig.WorkingFolder;
            Utils.GlobalConfig.WorkingFolder = folder;
            try
            {
                Utils.SetRegistryFlag("ExportToIFC", "MultiThreaded", true);
                Utils.SetRegistryFlag("ExportToIFC", "KeepGlobalId", false);
                Utils.SetRegistryFlag("ExportToIFC", "ExportPointClouds", true);
                Utils.SetRegistryFlag("ExportToIFC", "ExportHierarchy", false);
                Utils.SetRegistryFlag("ExportToIFC", "UseRefElevation", true);
                Utils.SetRegistryFlag("ExportToIFC", "DuplicateElevation", false);
                Utils.SetRegistryFlag("ExportToIFC", "SwapPlacementLocations", true);
                var mapping = new IfcTypeMappingFile { AssignTypes = false };
                mapping.TypeMappings.Add(new TypeMapping { IfcType = "IFCWALL", Conditions = new() { new PropertyCondition { Property = "Category", Value = "Walls" } } });
                mapping.ToFile();

                var settings = new IfcExportSettings();
                Assert.True(settings.MultiThreaded);
                Assert.False(settings.KeepGlobalId);
                Assert.True(settings.ExportPointClouds);
                Assert.False(settings.ExportHierarchy);
                Assert.True(settings.UseRefElevation);
                Assert.False(settings.DuplicateElevation);
                Assert.True(settings.SwapPlacementLocations);

                var read = IfcTypeMappingFile.FromFile();
                Assert.False(read.AssignTypes);
                Assert.Equal("IFCWALL", Assert.Single(read.TypeMappings).IfcType);
                Assert.Equal("Walls", read.TypeMappings[0].Conditions[0].Value);
            }
            finally
            {
                Utils.GlobalConfig.WorkingFolder = saved;
            }
        }

        [Fact]
        public void FederatedExportForcesSingleThreaded()
        {
            Utils.SetRegistryFlag("ExportToIFC", "MultiThreaded", true);
            Assert.False(new IfcExportSettings { FederatedExport = true }.MultiThreaded);
        }

        [Fact]
        public void LegacySkipTypingWinsOverAssignTypesAndIsNotWrittenBack()
        {
            var file = IfcTypeMappingFile.FromText("{\"AssignTypes\": true, \"SkipTyping\": true}");
            Assert.False(file.AssignTypes);
            Assert.Null(file.SkipTyping);
            Assert.DoesNotContain("SkipTyping", Newtonsoft.Json.JsonConvert.SerializeObject(file));
        }

        [Fact]
        public void MissingMappingFileReadsAsNull()
        {
            var saved = Utils.GlobalConfig.WorkingFolder;
            Utils.GlobalConfig.WorkingFolder = Path.Combine(Path.GetTempPath(), "ifc_none_" + Guid.NewGuid().ToString("N"));
            try { Assert.Null(IfcTypeMappingFile.FromFile()); }
            finally { Utils.GlobalConfig.WorkingFolder = saved; }
        }
    }
}
