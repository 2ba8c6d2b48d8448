// The viewer's colour picker screen (044 ui5): the hex field sets the colour model from the six hex
// digits typed into it; text that isn't hex is replaced by the model's colour.
extern alias viewer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ColorInputField = viewer::ui5.ColorInputField;

namespace Program.Tests.Viewer
{
    public class ColorInputFieldTests
    {
        [Fact]
        public void Typed_hex_sets_the_colour_and_bad_hex_shows_the_colour_again()
        {
            var go = new GameObject("hex");
            var input = go.AddComponent<InputField>();
            var field = go.AddComponent<ColorInputField>();

            input.text = "ff8000";

            Assert.Equal(1f, field.Color.r, 3);
            Assert.Equal(128 / 255f, field.Color.g, 3);
            Assert.Equal(0f, field.Color.b, 3);
            Assert.Equal("FF8000", input.text);

            input.text = "#00ff00";   // longer text keeps its last six digits
            Assert.Equal(new Color(0, 1, 0), field.Color);

            input.text = "zz";
            Assert.Equal(new Color(0, 1, 0), field.Color);
            Assert.Equal("00FF00", input.text);
        }
    }
}
