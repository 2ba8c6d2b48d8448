/*
 * Shows one preset color on a swatch and reports that color through OnClick when its button is
 * pressed. Until SetColor runs, a click reports the default Color32.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class ColorPicker7Preset : MonoBehaviour
    {
        [SerializeField] private Image preview;
        [SerializeField] private Button button;

        private Color32 _color;

        public event Action<Color32> OnClick;

        private void Awake()
        {
            button.onClick.AddListener(OnClicked);
        }

        private void OnClicked()
        {
            OnClick?.Invoke(_color);
        }

        public void SetColor(Color32 color)
        {
            _color = color;
            preview.color = color;
        }
    }
}
