/*
 * Holds two edit-mode toggles. One switches a Graphic between on and off colours; the other
 * switches a Text between on and off font and size. Both fall back to the component on the same
 * object when no target is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [ExecuteInEditMode]
    public class ColorToggle5 : Toggle5
    {
        [SerializeField]
        private Graphic elem;
        [SerializeField]
        private Color off;
        [SerializeField]
        private Color on;

        protected override void Awake()
        {
            base.Awake();

            // Without an assigned target, both colours are copied from the found Graphic. Toggling
            // then has no visible effect until different colours are set.
            if (elem == null)
            {
                elem = GetComponent<Graphic>();
                off = elem.color;
                on = elem.color;
            }
        }

        protected override void RefreshView()
        {
            if (elem == null)
                elem = GetComponent<Graphic>();

            if (elem == null)
                return;

            elem.color = _state ? on : off;
        }
    }

    [ExecuteInEditMode]
    public class FontToggle5 : Toggle5
    {
        [SerializeField]
        private Text elem;
        [SerializeField]
        private Font off;
        [SerializeField]
        private int offSize;
        [SerializeField]
        private Font on;
        [SerializeField]
        private int onSize;

        protected override void Awake()
        {
            base.Awake();

            if (elem == null)
            {
                elem = GetComponent<Text>();
                off = elem.font;
                on = elem.font;
                // The fallback works as in the colour toggle: both fonts and both sizes start
                // equal to the text's current values.
                offSize = onSize = elem.fontSize;
            }
        }

        protected override void RefreshView()
        {
            if (elem == null)
                elem = GetComponent<Text>();

            if (elem == null)
                return;

            elem.font = _state ? on : off;
            elem.fontSize = _state ? onSize : offSize;
        }
    }
}
