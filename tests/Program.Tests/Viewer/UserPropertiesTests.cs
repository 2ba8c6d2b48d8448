// Issue 19, job 4 (custom properties), on a project opened with its scene in the started viewer
// (ViewerProject.OpenScene): the manage custom properties screen's calls (UserProps.DataUtil, on the open scene's
// project, whose user properties the tree model opened) create a property in a new category and rename both; setting a model property's value is refused. (Setting the
// user property's value stops at its value table in the edit database, which is not created yet.)
extern alias viewer;
using System.Collections.Generic;
using System.Linq;
using ralveto.db;
using Xunit;
using Data = viewer::UserProps.DataUtil;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class UserPropertiesTests
    {
        public UserPropertiesTests(StartedViewer viewer) { }

        [Fact]
        public void A_property_made_in_a_new_category_is_kept_and_renamed_with_its_category()
        {
            using var prj = ViewerProject.Write();
            var res = ViewerProject.OpenScene(prj.Project.GetProjectReference().FilePath, out var project);
            try
            {
                Assert.True(res.IsOk, res.ToString());
                var category = new viewer::CategoryData(new ralveto.Project.Props5.Search.PropertyCondition.NameType(viewer::CategoryData.NewCategoryInternalName, "Fire safety"));
                Assert.True(Data.TryCreateNewProperty(new viewer::BasePropertyData("Fire rating", category), AttribBase.ValueType.DisplayString, out var error), error);

                // the new category got an internal name of its own
                var stored = Assert.Single(Data.LoadCategories(out error), c => c.Caption == "Fire safety");
                Assert.False(stored.IsNew);
                var property = Assert.IsType<viewer::PropertyData>(Assert.Single(Data.LoadProperties(stored, out error)));
                Assert.Equal("Fire rating", property.Caption);

                Assert.True(Data.TryRenameProperty(new viewer::UserPropertyData((UserAttrib)property.Attribute), "Fire rating (min)", out error), error);
                Assert.True(Data.TryRenameCategory(stored, "Fire", out error), error);
                var renamed = Assert.Single(Data.LoadCategories(out error), c => c.Caption == "Fire");
                Assert.Equal(stored.InternalName, renamed.InternalName);
                Assert.Equal("Fire rating (min)", Assert.Single(Data.LoadProperties(renamed, out error)).Caption);

                // the properties panel's edit of the model's head: a model property is not the user's to set
                viewer::SceneBuilder.Handle.TreeModel.GetUnloadLoadHeads(out _, out _, out var heads);
                var items = new List<ralveto.Project.Props5.EntityID> { heads[0] };
                var value = new viewer::ValueData(new ralveto.Project.Props5.Value(AttribBase.ValueType.DisplayString, "EI 60"));
                Assert.False(Data.TrySetPropertyValueForItems(items, new viewer::PropertyData(EntityAttributes.EvvirelNameAttrib), value, out error));
                Assert.Contains("Evvirel Name", error);
            }
            finally
            {
                viewer::SceneBuilder.Handle?.Close();
                project.Dispose();
            }
        }
    }
}
