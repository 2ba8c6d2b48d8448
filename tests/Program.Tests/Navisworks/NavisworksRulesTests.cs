// Rules of the Navisworks plug-in (024) that need no hub: saved selection sets, the scheduler's
// export view lookup and the clash box the plug-in sends, over the example model of examples/NavisworksHost.
extern alias navis;
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using NavisworksHost;
using Xunit;

namespace Program.Tests.Navisworks
{
    [Collection("Navisworks")]
    public class NavisworksRulesTests : IDisposable
    {
        readonly Document doc;

        public NavisworksRulesTests()
        {
            doc = ExampleModel.Build(Path.Combine(Path.GetTempPath(), "rules.nwd"));
            Application.Open(doc);
        }

        public void Dispose() => Application.Close();

        [Fact]
        public void SearchSetSurvivesSavingAndFindsTheSameItems()
        {
            var search = new Search();
            search.SearchConditions.Add(SearchCondition.HasPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory")
                .EqualValue(VariantData.FromDisplayString("Walls")));
            var set = new SelectionSet(search) { DisplayName = "All walls" };

            var saved = navis::Evvirel.SerSelectionSet.SerializeToBytes(navis::Evvirel.SerSelectionSet.Create(set));
            var restored = navis::Evvirel.SerSelectionSet.Deserialize(saved).ToSelectionSet();

            Assert.Equal("All walls", restored.DisplayName);
            var found = restored.GetSelectedItems(doc);
            Assert.Equal(2, found.Count);
            Assert.All(found, i => Assert.Equal("Basic Wall 200", i.DisplayName));
        }

        [Fact]
        public void ExplicitSetsAndEmptySearchesAreNotSaved()
        {
            Assert.Null(navis::Evvirel.SerSelectionSet.Create(new SelectionSet(new ModelItemCollection())));
            Assert.Null(new navis::Evvirel.SerSelectionSet { m_name = "empty" }.ToSelectionSet());
        }

        [Fact]
        public void ExportViewIsFoundInsideFoldersByName()
        {
            Assert.True(navis::Evvirel.ViewPoints.TryFindEvvirelExportView("Duct", out var svp));
            Assert.Equal("Duct", svp.DisplayName);
            Assert.False(navis::Evvirel.ViewPoints.TryFindEvvirelExportView("Default view", out _));
            Assert.False(navis::Evvirel.ViewPoints.TryFindEvvirelExportView("Views", out _));
            // The scheduler's view list: the default view first, then the saved viewpoints in folder order.
            Assert.Equal(new[] { "Default view", "Overview", "Duct" }, navis::Evvirel.ViewPoints.GetViewpointsData().Select(v => v.Name).ToArray());
        }

        [Fact]
        public void NodeTypesFollowTheItemKindAndRevitStopsAtGroups()
        {
            var items = doc.Models.RootItemDescendantsAndSelf.ToList();
            ralveto.db.HierarchyNodeType Kind(string name) => navis::Evvirel.EvvirelIdGenerator.GetNavisworksNodeType(items.First(i => i.DisplayName == name));
            Assert.Equal(ralveto.db.HierarchyNodeType.Model, Kind("architecture.rvt"));
            Assert.Equal(ralveto.db.HierarchyNodeType.Layer, Kind("Level 1"));
            Assert.Equal(ralveto.db.HierarchyNodeType.Group, Kind("Supply"));
            Assert.Equal(ralveto.db.HierarchyNodeType.Geometry, Kind("Duct 400x300"));
            // Revit ids climb through instances up to the group; a group climbs to the model.
            Assert.Equal(ralveto.db.HierarchyNodeType.Group, navis::Evvirel.RevitEvvirelIdGenerator.GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType.Geometry));
            Assert.Equal(ralveto.db.HierarchyNodeType.Model, navis::Evvirel.RevitEvvirelIdGenerator.GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType.Group));
        }
    }
}
