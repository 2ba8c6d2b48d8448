// The viewer's colour picker screen (044 ui5): pressing on a colour slider's gradation sets the
// slider's colour model to the colour under the pointer, split into base colour and brightness.
extern alias viewer;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using ColorSliderController = viewer::ui5.ColorSliderController;
using ColorPropertyController = viewer::ui5.ColorPropertyController;
using ColorPickerController = viewer::ColorPickerController;
using GetColorInRect = viewer::uCP.GetColorInRect;
using GradationRect = viewer::uCP.GradationRect;
using GradationUI = viewer::uCP.GradationUI;

namespace Program.Tests.Viewer
{
    public class ColorSliderTests
    {
        [Fact]
        public void Pressing_on_the_red_slider_picks_the_colour_under_the_pointer()
        {
            var go = new GameObject("red slider", typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(100, 20);
            var slider = go.AddComponent<ColorSliderController>();
            typeof(ColorSliderController).GetField("colorRect", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(slider, new GameObject("rect").AddComponent<GradationRect>());
            // black on the left, red on the right
            go.GetComponent<GradationUI>().colors = new[] { Color.black, Color.black, Color.red, Color.red };
            EngineLoop.Tick(0.02f);
            ColorPropertyController changed = null;
            slider.OnColorWasChanged += c => changed = c;

            // the rect spans -50..50 around its pivot: x = 25 is three quarters along
            go.GetComponent<GetColorInRect>().OnPointerDown(new PointerEventData(null) { position = new Vector2(25, 0) });

            Assert.Same(slider, changed);
            Assert.Equal(0.75f, slider.Color.r, 3);
            Assert.Equal(0f, slider.Color.g, 3);
            Assert.Equal(0.75f, slider.Brightness, 3);
            Assert.Equal(1f, slider.BaseColor.r, 3);
        }

        [Fact]
        public void A_half_bright_opaque_colour_set_on_the_wheel_keeps_its_alpha()
        {
            var go = new GameObject("wheel", typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(100, 100);
            var picker = go.AddComponent<ColorPickerController>();
            typeof(ColorPickerController).GetField("colorElement", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(picker, new GameObject("swatch", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>());
            typeof(ColorPickerController).GetField("pickerElement", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(picker, new GameObject("marker", typeof(RectTransform)).transform);

            picker.Color = new Color(0.5f, 0.25f, 0f, 1f);

            // split into brightness 0.5 and base colour (1, 0.5, 0); the alpha stays 1
            Assert.Equal(0.5f, picker.Brightness, 3);
            Assert.Equal(1f, picker.BaseColor.a, 3);
            Assert.Equal(1f, picker.Color.a, 3);
            Assert.Equal(0.25f, picker.Color.g, 3);
        }
    }
}
