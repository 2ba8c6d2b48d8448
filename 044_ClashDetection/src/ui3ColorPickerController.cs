/*
 * Keeps one packed color integer in sync with a preview element, three RGB sliders and three
 * numeric text inputs, and offers five preset swatches. Initialize must run before any other call,
 * since it wires every callback and all paths dereference the serialized references with the
 * null-forgiving operator. Every change goes through the private SetColor, which stores the value
 * and repaints all controls. Only slider drag ends, preset clicks and accepted typed input raise
 * OnColorChangedByUser.
 */
using aux;
using iGUI;
using System;
using ui.common;
using ui.text;
using UnityEngine;
using UnityEngine.UI;

#nullable enable

[Serializable]
public sealed class ui3ColorPickerController
{
    [Header("Color preview")]
    [SerializeField]
    private Element? previewElement;

    [Header("Sliders")]
    [SerializeField]
    private iGUIFloatHorizontalSlider? rSlider;
    [SerializeField]
    private TextControl? rInput;
    [SerializeField]
    private iGUIFloatHorizontalSlider? gSlider;
    [SerializeField]
    private TextControl? gInput;
    [SerializeField]
    private iGUIFloatHorizontalSlider? bSlider;
    [SerializeField]
    private TextControl? bInput;

    [Header("Presets")]
    [SerializeField]
    private Area? preset1Button;
    [SerializeField]
    private Element? preset1Preview;
    [Space]
    [SerializeField]
    private Area? preset2Button;
    [SerializeField]
    private Element? preset2Preview;
    [Space]
    [SerializeField]
    private Area? preset3Button;
    [SerializeField]
    private Element? preset3Preview;
    [Space]
    [SerializeField]
    private Area? preset4Button;
    [SerializeField]
    private Element? preset4Preview;
    [Space]
    [SerializeField]
    private Area? preset5Button;
    [SerializeField]
    private Element? preset5Preview;

    // PRIVATE:
    private int currentColor;

    /// <summary>
    /// Raised only for user-driven changes, never by the public SetColor or while a slider is still
    /// moving.
    /// </summary>
    public event Action<int>? OnColorChangedByUser;


    /// <summary>
    /// Repaints without raising OnColorChangedByUser, so a color set from outside is not echoed
    /// back to listeners.
    /// </summary>
    public void SetColor(int color)
    {
        SetColor(color, silent: true);
    }

    public void Initialize(int preset1Color, int preset2Color, int preset3Color, int preset4Color, int preset5Color)
    {
        // Slider movement updates the controls live but silently; only the drag end commits the
        // color and notifies listeners.
        rSlider!.valueChangeCallback += updateColorBySliders;
        gSlider!.valueChangeCallback += updateColorBySliders;
        bSlider!.valueChangeCallback += updateColorBySliders;

        rSlider!.dragEndCallback += setColorBySliders;
        gSlider!.dragEndCallback += setColorBySliders;
        bSlider!.dragEndCallback += setColorBySliders;

        // Typed values are read only when a field loses focus; the callback argument is ignored.
        rInput!.unFocusCallback += _ => Input_Finished();
        gInput!.unFocusCallback += _ => Input_Finished();
        bInput!.unFocusCallback += _ => Input_Finished();

        // The preset colors live in the swatches' backgrounds, and the click handlers read them
        // back from there at click time.
        preset1Preview!.backgroundColor = UnityHelpersShared.argb2color(preset1Color);
        preset2Preview!.backgroundColor = UnityHelpersShared.argb2color(preset2Color);
        preset3Preview!.backgroundColor = UnityHelpersShared.argb2color(preset3Color);
        preset4Preview!.backgroundColor = UnityHelpersShared.argb2color(preset4Color);
        preset5Preview!.backgroundColor = UnityHelpersShared.argb2color(preset5Color);

        preset1Button!.clickCallback += () => PresetButton_Clicked(preset1Preview.backgroundColor);
        preset2Button!.clickCallback += () => PresetButton_Clicked(preset2Preview.backgroundColor);
        preset3Button!.clickCallback += () => PresetButton_Clicked(preset3Preview.backgroundColor);
        preset4Button!.clickCallback += () => PresetButton_Clicked(preset4Preview.backgroundColor);
        preset5Button!.clickCallback += () => PresetButton_Clicked(preset5Preview.backgroundColor);

        void updateColorBySliders(iGUIElement __)
        {
            // Combines the moved slider with the other two sliders' current newValue readings.
            var color = UnityHelpersShared.rgb2int(rSlider.newValue, gSlider.newValue, bSlider.newValue);
            SetColor(color, silent: true);
        }

        void setColorBySliders(iGUIElement __)
        {
            var color = UnityHelpersShared.rgb2int(rSlider.newValue, gSlider.newValue, bSlider.newValue);
            SetColor(color, silent: false);
        }
    }

    // PRIVATE:
    private void SetColor(int color, bool silent)
    {
        currentColor = color;
        Repaint();
        if (!silent)
            OnColorChangedByUser?.Invoke(color);
    }

    private void Repaint()
    {
        var color = currentColor.argb2color();
        previewElement!.backgroundColor = color;

        // A slider is written only when it differs beyond float tolerance, so one already showing
        // this channel is left alone.
        setSliderValue(rSlider!, color.r);
        setSliderValue(gSlider!, color.g);
        setSliderValue(bSlider!, color.b);

        void setSliderValue(iGUIFloatHorizontalSlider slider, float color)
        {
            if (!Mathf.Approximately(slider.value, color))
                slider.setValue(color);
        }

        // Channels are shown on a 0–255 scale with no decimals, e.g. 0.2 becomes "51".
        rInput!.ValueSilent = color2str(color.r);
        gInput!.ValueSilent = color2str(color.g);
        bInput!.ValueSilent = color2str(color.b);

        static string color2str(float color) => (color * 255).ToString("0.");
    }

    private void PresetButton_Clicked(Color color)
    {
        // Alpha is dropped; the preset is repacked from its RGB channels only.
        var colorInt = UnityHelpersShared.rgb2int(color.r, color.g, color.b);
        SetColor(colorInt, silent: false);
    }

    private void Input_Finished()
    {
        var hasR = float.TryParse(rInput!.Value, out var r);
        var hasG = float.TryParse(gInput!.Value, out var g);
        var hasB = float.TryParse(bInput!.Value, out var b);

        // All three fields must parse and lie within 0–255; "300" or "abc" in any one field
        // rejects the whole edit.
        if (hasR && hasG && hasB && isColorValid(r) && isColorValid(b) && isColorValid(g))
        {
            // Typed values are scaled back to the 0–1 range used by the slider path, e.g. 51
            // becomes 0.2.
            var color = UnityHelpersShared.rgb2int(r / 255f, g / 255f, b / 255f);
            SetColor(color, silent: false);
        }
        else
        {
            // Rejected input is discarded: Repaint rewrites all fields and sliders from
            // currentColor without notifying listeners.
            Repaint();
        }

        static bool isColorValid(float value) => value >= 0 && value <= 255;
    }
}
