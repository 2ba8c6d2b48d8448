// The viewer's UI scripts (044): TextReplacer swaps a label's Text for the viewer's ZText on
// its first frame, carrying the label's settings over, and then removes itself.
extern alias viewer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using TextReplacer = viewer::TextReplacer;
using ZText = viewer::ZText;

namespace Program.Tests.Viewer
{
    public class TextReplacerTests
    {
        [Fact]
        public void The_first_frame_turns_the_label_into_a_ZText_with_its_text_and_colour()
        {
            var go = new GameObject("label", typeof(RectTransform));
            var text = go.AddComponent<Text>();
            text.text = "Section box";
            text.color = Color.red;
            go.AddComponent<TextReplacer>();

            EngineLoop.Tick(0.02f);

            var ztext = go.GetComponent<ZText>();
            Assert.NotNull(ztext);
            Assert.Equal("Section box", ztext.text);
            Assert.Equal(Color.red, ztext.color);
            Assert.Null(go.GetComponent<TextReplacer>());
            Assert.Same(ztext, go.GetComponent<Text>());
        }
    }
}
