/*
 * Edits an RGB color through three integer sliders and a row of preset swatches. Slider changes
 * and preset clicks both go through ChangeColor, which stores the color and raises OnChangeColor.
 * SetCurrentColor instead moves the sliders without notifying and updates the preview, so a color
 * set from outside does not come back as a change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class ColorPicker7 : MonoBehaviour
    {
        [SerializeField] private Image colorPreview;
        [SerializeField] private Slider7WithInputField redSlider;
        [SerializeField] private Slider7WithInputField greenSlider;
        [SerializeField] private Slider7WithInputField blueSlider;
        [SerializeField] private ColorPicker7Preset presetPrefab;
        [SerializeField] private Transform presetContainer;

        private readonly List<ColorPicker7Preset> spawnedPresets = new();
        /// <summary>
        /// Alpha is never edited here; every slider change copies it from this field.
        /// </summary>
        private Color32 currentColor;

        public event Action<Color32> OnChangeColor;

        private void Awake()
        {
            // Each handler replaces one channel and keeps the other two channels and alpha from
            // currentColor, so moving the sliders one after another builds up a single color.
            redSlider.OnValueChanged += (float red) =>
            {
                byte redByte = FromSliderValueToColorByte(red);
                ChangeColor(new Color32(redByte, currentColor.g, currentColor.b, currentColor.a));
            };

            greenSlider.OnValueChanged += (float green) =>
            {
                byte greenByte = FromSliderValueToColorByte(green);
                ChangeColor(new Color32(currentColor.r, greenByte, currentColor.b, currentColor.a));
            };

            blueSlider.OnValueChanged += (float blue) =>
            {
                byte blueByte = FromSliderValueToColorByte(blue);
                ChangeColor(new Color32(currentColor.r, currentColor.g, blueByte, currentColor.a));
            };

            // Integer mode from 0 to 255 matches the byte range of a Color32 channel. A
            // three-character input limit fits the longest value, 255.
            redSlider.RefreshSliderValues(Slider7.eValueType.Int, 0, 0, 255);
            greenSlider.RefreshSliderValues(Slider7.eValueType.Int, 0, 0, 255);
            blueSlider.RefreshSliderValues(Slider7.eValueType.Int, 0, 0, 255);
            
            redSlider.RefreshInputFieldLimit(3);
            greenSlider.RefreshInputFieldLimit(3);
            blueSlider.RefreshInputFieldLimit(3);
        }

        public void SetCurrentColor(Color32 color)
        {
            currentColor = color;

            redSlider.SetSliderValueWithoutNotify(FromColorByteToSliderValue(color.r));
            greenSlider.SetSliderValueWithoutNotify(FromColorByteToSliderValue(color.g));
            blueSlider.SetSliderValueWithoutNotify(FromColorByteToSliderValue(color.b));

            colorPreview.color = color;
        }

        /// <summary>
        /// Swatches are reused rather than destroyed. With 3 spawned and 5 colors, two new swatches
        /// are created; with 5 spawned and 3 colors, indices 3 and 4 are hidden. The final loop
        /// then shows and recolors the first colors.Count swatches.
        /// </summary>
        public void SetPresets(IReadOnlyList<Color32> colors)
        {
            int givenPresetsAmount = colors.Count;
            int spawnedPresetsAmount = spawnedPresets.Count;
            int difference = givenPresetsAmount - spawnedPresetsAmount;

            if (difference > 0)
            {
                for (int i = 0; i < difference; i++)
                {
                    ColorPicker7Preset preset = Instantiate(presetPrefab, presetContainer);

                    // Each swatch is subscribed only once, when it is created, so a reused swatch
                    // never gains a second handler.
                    preset.OnClick += ChangeColor;

                    spawnedPresets.Add(preset);
                }
            }
            else
            {
                for (int i = 0; i < -difference; i++)
                {
                    int index = givenPresetsAmount + i;
                    spawnedPresets[index].gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < colors.Count; i++)
            {
                spawnedPresets[i].gameObject.SetActive(true);
                spawnedPresets[i].SetColor(colors[i]);
            }
        }
        
        /// <summary>
        /// Only the stored color and the listeners change here; the sliders and preview are updated
        /// by SetCurrentColor.
        /// </summary>
        private void ChangeColor(Color32 color)
        {
            currentColor = color;
            OnChangeColor?.Invoke(color);
        }

        /// <summary>
        /// Rounds to the nearest integer and then clamps: 254.6 gives 255, 300 gives 255 and -3
        /// gives 0.
        /// </summary>
        public static byte FromSliderValueToColorByte(float value)
            => (byte)Math.Clamp(Mathf.RoundToInt(value), 0, 255);

        public static float FromColorByteToSliderValue(byte color)
            => color;
    }
}
