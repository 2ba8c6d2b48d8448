/*
 * An asset holding one colour config per button element type, where each Config links a colour to
 * the Normal, Hover and Disabled states. StyledButton fetches a config for each element with
 * GetStyle, and the element turns its current state into a colour through GetColor.
 */
using UnityEngine;
using ui7.styles;

namespace ui7
{
    [CreateAssetMenu(menuName = "UI/Styles/StyledButton/Style", fileName = nameof(StyledButtonStyleSO), order = 0)]
    public class StyledButtonStyleSO : ScriptableObject
    {
        [System.Serializable]
        public struct Config
        {
            public StyledButtonElementType Type;
            public ui7.styles.SemanticLink NormalColor;
            public ui7.styles.SemanticLink HoverColor;
            public ui7.styles.SemanticLink DisableColor;

            public Color GetColor(ui7.styles.StatesEnum state)
            {
                return GetLink(state).GetColorWithFallback();
            }

            private ui7.styles.SemanticLink GetLink(ui7.styles.StatesEnum state)
            {
                // States other than the three named ones use the normal colour link.
                return state switch
                {
                    ui7.styles.StatesEnum.Normal => NormalColor,
                    ui7.styles.StatesEnum.Hover => HoverColor,
                    ui7.styles.StatesEnum.Disabled => DisableColor,
                    _ => NormalColor,
                };
            }
        }

        [SerializeField]
        private Config[] data = default;


        public Config GetStyle(StyledButtonElementType type)
        {
            // With no data or no matching type the result is default(Config).
            if (data == null)
            {
                return default;
            }

            for (int i = 0; i < data.Length; i++)
            {
                var cfg = data[i];
                // Linear search, so with duplicate types the first entry wins.
                if (cfg.Type == type)
                {
                    return cfg;
                }
            }

            return default;
        }
    }
}
