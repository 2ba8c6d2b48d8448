/*
 * Maps a category and style pair to a semantic element. Each element holds up to six color-table
 * entries, one per UI state. Lookups go through a dictionary keyed "category-style" that is built
 * from Items on first use. A state without its own color uses the Default color, and a missing
 * Default makes GetColor log an error and return black.
 */
using System.Collections.Generic;
using UnityEngine;


namespace ui7.styles
{
    public class SemanticTableElementSO : ScriptableObject
    {
        public string Category;
        public string Style;
        
        /// <summary>
        /// Fallback color for every other state that is not set.
        /// </summary>
        [SerializeField] ColorTableElementSO defaultColor;
        
        [SerializeField] ColorTableElementSO hoverColor;
        [SerializeField] ColorTableElementSO disabledColor;
        [SerializeField] ColorTableElementSO selectedColor;
        [SerializeField] ColorTableElementSO focusedColor;
        [SerializeField] ColorTableElementSO errorColor;
        
        public ColorTableElementSO Default
        {
            get
            {
                return defaultColor;
            }
            set
            {
                defaultColor = value;
            }
        }
        
        /// <summary>
        /// Each Has* flag reports whether that state has its own color. The matching getter returns
        /// Default when it does not.
        /// </summary>
        public bool HasHover => hoverColor != null;
        public ColorTableElementSO Hover
        {
            get
            {
                if (!HasHover)
                {
                    return Default;
                }
                return hoverColor;
            }
            set
            {
                hoverColor = value;
            }
        }
        public bool HasDisable => disabledColor != null;
        public ColorTableElementSO Disabled
        {
            get
            {
                if (!HasDisable)
                {
                    return Default;
                }
                return disabledColor;
            }
            set
            {
                disabledColor = value;
            }
        }
        public bool HasSelected => selectedColor != null;
        public ColorTableElementSO Selected
        {
            get
            {
                if (!HasSelected)
                {
                    return Default;
                }
                return selectedColor;
            }
            set
            {
                selectedColor = value;
            }
        }
        public bool HasFocus => focusedColor != null;
        public ColorTableElementSO Focus
        {
            get
            {
                if (!HasFocus)
                {
                    return Default;
                }
                return focusedColor;
            }
            set
            {
                focusedColor = value;
            }
        }
        public bool HasError => errorColor != null;
        public ColorTableElementSO Error
        {
            get
            {
                if (!HasError)
                {
                    return Default;
                }
                return errorColor;
            }
            set
            {
                errorColor = value;
            }
        }

        /// <summary>
        /// A null result means Default is also unset for states that fall back. That case logs an
        /// error naming this asset and returns black.
        /// </summary>
        public Color GetColor(StatesEnum state)
        {
            ColorTableElementSO elem = GetLinkToColor(state);

            if (elem == null)
            {
                Debug.LogError($"Can't get color for {name}. State: {state}");
                return Color.black;
            }

            return elem.GetColor();
        }


        public ColorTableElementSO GetLinkToColor(StatesEnum state)
        {
            ColorTableElementSO colorSO;
            
            switch (state)
            {
                case StatesEnum.Default:
                    colorSO = Default;
                    break;

                case StatesEnum.Hover:
                    colorSO = Hover;
                    break;

                case StatesEnum.Disabled:
                    colorSO = Disabled;
                    break;

                case StatesEnum.Selected:
                    colorSO = Selected;
                    break;

                case StatesEnum.Focus:
                    colorSO = Focus;
                    break;

                case StatesEnum.Error:
                    colorSO = Error;
                    break;

                // States not listed above resolve to Default.
                default:
                    colorSO = Default;
                    break;
            }

            return colorSO;
        }
    }


    /// <summary>
    /// Adds a create-asset entry for this table to the editor's asset menu.
    /// </summary>
    [CreateAssetMenu(menuName = "Afro/SemanticTableSO")]
    public class SemanticTableSO : ScriptableObject
    {
        public List<SemanticTableElementSO> Items;

        public TextAsset json;

        /// <summary>
        /// Filled by InitMap on first access through map and not refreshed afterwards.
        /// </summary>
        Dictionary<string, SemanticTableElementSO> _map;

        Dictionary<string, SemanticTableElementSO> map
        {
            get
            {
                if (_map == null)
                {
                    InitMap();
                }

                return _map;
            }
        }


        public SemanticTableElementSO GetConfig(string category, string style)
        {
            string key = GetKey(category, style);

            if (map.TryGetValue(key, out SemanticTableElementSO result))
            {
                return result;
            }

            return null;
        }

        void InitMap()
        {
            _map = new Dictionary<string, SemanticTableElementSO>();

            // Items must be non-null by the first lookup. Entries with the same key resolve to the
            // last one in the list.
            foreach(var item in Items)
            {
                string key = GetKey(item.Category, item.Style);
                _map[key] = item;
            }
        }

        string GetKey(string category, string style)
        {
            // Unlike the color table, there is no special case for blank parts: ("text",
            // "primary") gives "text-primary", and ("text", null) gives "text-".
            return category + "-" + style;
        }
    }
}
