/*
 * Holds a list of named color assets and looks one up by name plus an optional value. The lookup
 * goes through a dictionary that is built from the list on first use. A missing entry yields null
 * from GetColorConfig and black from GetColor.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace ui7.styles
{
    public class ColorTableElementSO : ScriptableObject
    {
        /// <summary>
        /// The color that semantic table entries resolve to.
        /// </summary>
        public Color Color;
        
        public string ColorName;
        public string ColorValue;

        public Color GetColor()
        {
            return Color;
        }
    }

    [CreateAssetMenu(menuName = "Semantic/ColorTableSO")]
    public class ColorTableSO : ScriptableObject
    {
        public List<ColorTableElementSO> Colors;

        public TextAsset json;
                
        /// <summary>
        /// Built lazily by the map property on the first lookup and never rebuilt, so edits to
        /// Colors made after that are not seen.
        /// </summary>
        Dictionary<string, ColorTableElementSO> _map;

        Dictionary<string,ColorTableElementSO> map => _map ?? (_map = InitMap());
       
        
        bool hasMap => _map != null;
                

        public ColorTableElementSO GetColorConfig(string colorName, string colorValue)
        {
            string key = GetKey(colorName, colorValue);
            
            if(map.TryGetValue(key, out ColorTableElementSO result))
            {
                return result;
            }
            
            return null;                        
        }


        public Color GetColor(string colorName, string colorValue)
        {     
            ColorTableElementSO element = GetColorConfig(colorName, colorValue);
            
            if(element == null)
            {
                // Black is the fallback for an unknown name or value.
                return Color.black;
            }
            
            return element.Color;
        }


        string GetKey(string colorName, string colorValue)
        {
            // A blank value keys by name alone: ("gray", " ") gives "gray", while ("gray", "500")
            // gives "gray-500".
            if(MarkersHelperShared.IsNullOrWhiteSpace(colorValue))
            {
                return colorName;
            }

            return colorName + "-" + colorValue;
        }
        
        Dictionary<string, ColorTableElementSO> InitMap()
        {
            Dictionary<string, ColorTableElementSO> result = new Dictionary<string, ColorTableElementSO>();
            
            // Colors must be non-null by the first lookup.
            foreach (var item in Colors)
            {
                string key = GetKey(item.ColorName, item.ColorValue);
                // When two entries produce the same key, the later entry wins.
                result[key] = item;
            }

            return result;
        }
    }
}
