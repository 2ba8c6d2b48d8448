// Custom properties, on a project opened with its scene in the started viewer
// (ViewerProject.OpenScene): the manage custom properties screen's calls (UserProps.DataUtil, on the open scene's
// project, whose user properties the tree model opened) create a property in a new category and rename both; setting a model property's value is refused.
// The value set on the model's head (the properties panel's value picker) goes to the edit database and is read back
// as the properties panel reads it after the project is reopened; a value of another type is refused.
// (The screen's custom properties are these user properties.)
extern alias viewer;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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

        [Fact]
        public async Task A_user_property_value_set_on_the_model_is_saved_and_read_back_after_reopening()
        {
            using var prj = ViewerProject.Write();
            var path = prj.Project.GetProjectReference().FilePath;
            var res = ViewerProject.OpenScene(path, out var project);
            try
            {
                Assert.True(res.IsOk, res.ToString());
                var category = new viewer::CategoryData(new ralveto.Project.Props5.Search.PropertyCondition.NameType(viewer::CategoryData.NewCategoryInternalName, "Fire safety"));
                Assert.True(Data.TryCreateNewProperty(new viewer::BasePropertyData("Fire rating", category), AttribBase.ValueType.DisplayString, out var error), error);
                var stored = Assert.Single(Data.LoadCategories(out error), c => c.Caption == "Fire safety");
                var property = Assert.IsType<viewer::PropertyData>(Assert.Single(Data.LoadProperties(stored, out error)));

                viewer::SceneBuilder.Handle.TreeModel.GetUnloadLoadHeads(out _, out _, out var heads);
                var items = new List<ralveto.Project.Props5.EntityID> { heads[0] };
                var value = new viewer::ValueData(new ralveto.Project.Props5.Value(AttribBase.ValueType.DisplayString, "EI 60"));
                Assert.False(Data.TrySetPropertyValueForItems(items, property, new viewer::ValueData(new ralveto.Project.Props5.Value(AttribBase.ValueType.Int64, 60L)), out error));
                Assert.Contains($"res={amazon.lib.Result.WrongParameters}", error);
                Assert.True(Data.TrySetPropertyValueForItems(items, property, value, out error), error);
            }
            finally
            {
                viewer::SceneBuilder.Handle?.Close();
                project.Dispose();
            }
            res = ViewerProject.OpenScene(path, out project);
            try
            {
                Assert.True(res.IsOk, res.ToString());
                var stored = Assert.Single(Data.LoadCategories(out var error), c => c.Caption == "Fire safety");
                var property = Assert.IsType<viewer::PropertyData>(Assert.Single(Data.LoadProperties(stored, out error)));
                viewer::SceneBuilder.Handle.TreeModel.GetUnloadLoadHeads(out _, out _, out var heads);
                var read = await viewer::SceneProps.Instance.GetQuickAttribValuesAsync(new List<ralveto.Project.Props5.EntityID> { heads[0] }, new List<AttribBase> { property.Attribute });
                Assert.Equal(viewer::SceneBuilder.TreeModelResult.OK, read.Result);
                Assert.Equal("EI 60", Assert.Single(Assert.Single(read.Items).Props).Value.String);
            }
            finally
            {
                viewer::SceneBuilder.Handle?.Close();
                project.Dispose();
            }
        }
    }
}
