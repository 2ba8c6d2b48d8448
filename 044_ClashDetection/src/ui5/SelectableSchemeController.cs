/*
 * Copies the colours of the scheme selected by colorScheme into the Selectable's colour block, on
 * Start and on each OnValidate.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Selectable))]
    public sealed class SelectableSchemeController : ui.SchemeControllerBase
    {
        private Selectable holder;

        private void Awake()
        {
            Initialize();
        }

        private void Start()
        {
            UpdateScheme();
        }

        private void Initialize()
        {
            holder = GetComponent<Selectable>();
        }

        private void OnValidate()
        {
            if (holder == null)
            {
                Initialize();
            }

            UpdateScheme();
        }

        private void UpdateScheme()
        {
            if (holder == null)
                return;

            if (colorSchemes.TryGetValue(colorScheme, out var scheme))
            {
                // ColorBlock is a struct, so it is copied, edited and assigned back. The hover
                // colour serves both highlighted and pressed, and passive serves disabled; without
                // a matching scheme the colours stay as they are.
                var colors = holder.colors;
                colors.normalColor = scheme.background.normalColor;
                colors.highlightedColor = scheme.background.hoverColor;
                colors.pressedColor = scheme.background.hoverColor;
                colors.disabledColor = scheme.background.passiveColor;

                holder.colors = colors;
            }
        }
    }
}
