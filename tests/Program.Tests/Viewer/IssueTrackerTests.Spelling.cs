// An issue's text is spell checked in the language the viewer's build ships
// (StreamingAssets/spell.checker.config: English, Debian's hunspell-en-us), as EntryPoint joins the spell checker to
// the text fields: the issue card's title editor (opened by its edit button) shows the misspelt word marked, and the
// word added to the user's dictionary through the field's context menu (SuggesionContextMenu) is no longer marked.
extern alias viewer;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine.EventSystems;
using Xunit;

namespace Program.Tests.Viewer
{
    public partial class IssueTrackerTests
    {
        [Fact]
        public async Task A_misspelt_word_of_an_issues_title_is_marked_until_added_to_the_users_dictionary()
        {
            await Create(new viewer::IssueTemplateData("Leak near the rooof"), UnityEngine.Vector3.zero);
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            object part(object owner, System.Type type, string name) => type.GetField(name, field).GetValue(owner);
            // the issue tracker's card (the other screens' info panels hold cards of their own) shows the issue the list
            // opened; its title's edit button opens the title editor
            var info = part(UnityEngine.Object.FindObjectOfType<viewer::GUIMarkers>(), typeof(viewer::GUIMarkers), "markerInfo");
            var card = (viewer::info.InfoElements6)part(info, typeof(viewer::info.InfoControllerBase6<viewer::info.IControllableInfo>), "ge");
            var title = part(card, typeof(viewer::info.InfoElements6), "title");
            ((viewer::ui6.ToggleButton6)part(title, typeof(viewer::info.BaseEditableInfoView), "editBtn")).OnClick.Invoke();
            var editor = (viewer::info.GUIMarkerEditTitle6)part(card, typeof(viewer::info.InfoElements6), "editTitle");
            var input = (UnityEngine.UI.InputField)part(editor, editor.GetType(), "input");
            try
            {
                Assert.Equal("Leak near the <color=#ff0000ff>rooof</color>", input.textComponent.text);

                // the user right-clicks the word (the caret in it) and picks "Add 'rooof' to dictionary"
                input.caretPosition = 16;
                input.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
                viewer.Frames(1);
                var menu = viewer::SuggesionContextMenu.Instance;
                Assert.True(menu.IsVisible);
                var add = (viewer::ui.common.Element)part(menu, menu.GetType(), "actionElement");
                Assert.Equal("Add 'rooof' to dictionary", add.Title);
                add.FireOnClick();
                viewer.Frames(1);
                Assert.False(menu.IsVisible);

                // checked anew once the caret leaves the word (a word being typed is not marked)
                input.caretPosition = 0;
                viewer.Frames(1);
                Assert.Equal("Leak near the rooof", input.textComponent.text);
            }
            finally
            {
                editor.ToggleVisible(false);
            }
        }
    }
}
