// The viewer's colour picker screen (044 ui5): the hex field sets the colour model from the six hex
// digits typed into it; text that isn't hex is replaced by the model's colour. A channel field leaves the colour
// while its text is no number yet.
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

        [Fact]
        public void A_channel_field_leaves_the_colour_while_the_typed_text_is_no_number_yet()
        {
            var go = new GameObject("red");
            var input = go.AddComponent<InputField>();
            var field = go.AddComponent<ColorInputField>();
            typeof(viewer::ui5.ColorPropertyController).GetField("property", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(field, viewer::uCP.ColorAxis.Red);

            input.text = "255";
            Assert.Equal(1f, field.Color.r, 3);

            input.text = "-";   // typed one key at a time
            input.text = "12a";
            Assert.Equal(1f, field.Color.r, 3);

            input.text = "0";
            Assert.Equal(0f, field.Color.r, 3);
        }
    }
}
