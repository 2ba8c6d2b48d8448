/*
 * Colours a Graphic by the MultiState5 state, using the state as an index into colors. OnValidate
 * also refreshes, so inspector edits show immediately.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Graphic))]
    public sealed class ColorMultistate5 : MultiState5
    {
        [SerializeField]
        private List<Color> colors;
        private Graphic graphic;

        protected override void Awake()
        {
            base.Awake();
            graphic = GetComponent<Graphic>();
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            if (graphic == null)
                graphic = GetComponent<Graphic>();

            RefreshView();
        }

        protected override void RefreshView()
        {
            if (graphic == null)
                return;

            // An out-of-range state leaves the current colour unchanged. For example, state 3 with
            // three colours does nothing.
            if (State >= 0 && State < colors.Count)
                graphic.color = colors[State];
        }
    }
}
