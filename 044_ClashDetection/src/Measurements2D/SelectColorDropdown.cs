/*
 * Shows a set of color buttons in a dropdown; choosing one collapses the dropdown and raises
 * OnColorSelect with that button's color.
 */
using input2;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace Measurements2D
{
    public class SelectColorDropdown : DropdownWithCanvas, IToggleConsumer
    {
        /// <summary>
        /// Pairs a color value with the button that picks it, filled in through the serialized
        /// array.
        /// </summary>
        [Serializable]
        struct ButtonData
        {
            public ColorTypeEnum Color;
            public Button Button;
        }

        [SerializeField] ButtonData[] buttons;

        public event System.Action<ColorTypeEnum> OnColorSelect;

        /// <summary>
        /// Reports active exactly while the dropdown is expanded.
        /// </summary>
        public bool IsActive => Expanded;

        protected override void Awake()
        {
            base.Awake();

            foreach (ButtonData data in buttons)
                data.Button.onClick.AddListener(() =>
                {
                    // Each listener captures its own loop item, so every button reports its own
                    // color after collapsing the dropdown.
                    Expanded = false;
                    OnColorSelect?.Invoke(data.Color);
                });
        }

        public void Consume(IReusableData inputData)
        {
            //Do nothing
        }

        public void Fill(Input2Log log)
        {
        }
    }
}
