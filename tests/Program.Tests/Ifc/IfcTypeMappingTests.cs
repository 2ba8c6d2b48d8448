// The 018 end: the type-mapping file the settings save in the working folder is what the
// export's type deduction (018's BaseIfcTypeDeducer, read once when the first deducer is made) maps an
// object's IFC entity type with: the first mapping whose conditions all hold wins.
using System;
using System.Collections.Generic;
using System.IO;
using ExportToIFC.Common.Mapping;
using ExportToIFC.Evvirel.Extensions;
using ExportToIFC.IFC.TypeDeducing;
using ralveto;
using ralveto.db;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Hierarchy;
using Xunit;
using static ralveto.Project.Props5;

namespace Program.Tests.Ifc
{
    [Collection("WorkingFolder")]
    public class IfcTypeMappingTests
    {
        static RegularObject Object(IObject parent, params (string name, string value)[] properties)
        {
            var list = new List<AttribValue>();
            foreach (var (name, value) in properties)
                list.Add(new AttribValue(new AttribBase { display_name = name, category_display_name = "Identity" }, new Value(AttribBase.ValueType.DisplayString, value)));
            return new RegularObject(new Hierarhy { id = 2, right = 2 }, parent, list, new List<ralveto.ProjectExtensions.Meshes.RegularMesh>(), new ModelScale { X = 1, Y = 1, Z = 1 });
        }

        // A negated condition holds for the objects whose value differs.
        [Fact]
        public void NegatedConditionMapsTheObjectsWithOtherValues()
        {
            var mapping = new IfcTypeMappingFile { AssignTypes = true };
            mapping.TypeMappings.Add(new TypeMapping { IfcType = "IfcCovering", Conditions = new() { new PropertyCondition { Property = "Category", Value = "Walls", Negate = true } } });
            Assert.True(mapping.TryGetTypeFor(Object(null, ("Category", "Floors")), out var type));
            Assert.Equal("IfcCovering", type);
            Assert.False(mapping.TryGetTypeFor(Object(null, ("Category", "Walls")), out _));
        }

        [Fact]
        public void SavedMappingFileTypesTheExportedObjects()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ifc_mapping_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var saved = ralveto.Utils.GlobalConfig.WorkingFolder;
            ralveto.Utils.GlobalConfig.WorkingFolder = folder;
            try
            {
                var mapping = new IfcTypeMappingFile { AssignTypes = true };
                mapping.TypeMappings.Add(new TypeMapping { IfcType = "IfcWall", Conditions = new() { new PropertyCondition { Property = "Category", Value = "Walls" } } });
                mapping.TypeMappings.Add(new TypeMapping { IfcType = "IfcSlab", Conditions = new() { new PropertyCondition { Property = "Identity > Category", Value = "Floors" } } });
                mapping.ToFile();

                var deducer = TypeDeducerFactory.GetDeducer(vim.HostApp.Id.REVIT, false);
                Assert.Equal("IfcWall", deducer.GetIfcObjectType(vim.ArgsExportIFC.IFCType.IFC4, Object(null, ("Category", "Walls"))));
                Assert.Equal("IfcSlab", deducer.GetIfcObjectType(vim.ArgsExportIFC.IFCType.IFC4, Object(null, ("Category", "Floors"))));
                // An object no mapping holds for goes on to the deduction's own rules.
                Assert.NotEqual("IfcWall", deducer.GetIfcObjectType(vim.ArgsExportIFC.IFCType.IFC4, Object(null, ("Category", "Doors"))));
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = saved;
            }
        }
    }
}
