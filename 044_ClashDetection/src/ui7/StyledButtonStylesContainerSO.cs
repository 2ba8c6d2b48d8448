/*
 * Maps a style type to a StyledButtonStyleSO asset, building a dictionary lazily on the first
 * lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui7
{
    [CreateAssetMenu(menuName ="UI/Styles/StyledButton/Styles container", fileName = nameof(StyledButtonStylesContainerSO), order = 0)]
    public class StyledButtonStylesContainerSO : ScriptableObject
    {
        [SerializeField]
        private DataContainer[] styles = default;

        /// <summary>
        /// Built once by Init and then reused; edits to styles after the first lookup are not
        /// picked up.
        /// </summary>
        private Dictionary<StyledButtonStyle, StyledButtonStyleSO> map = null;


        public StyledButtonStyleSO GetStyle(StyledButtonStyle styleType)
        {
            Init();

            StyledButtonStyleSO result;
            if (map.TryGetValue(styleType, out result))
            {
                return result;
            }

            // Unknown types fall back to the first listed style; an empty list yields null.
            if (styles.Length > 0)
            {
                return styles[0].Style;
            }
            return null;
        }

        private void Init()
        {
            if (map != null)
            {
                return;
            }

            map = new Dictionary<StyledButtonStyle, StyledButtonStyleSO>();
            foreach (var item in styles)
            {
                // Indexer assignment, so a repeated style type keeps its last entry.
                map[item.StyleType] = item.Style;
            }
        }

        [System.Serializable]
        private struct DataContainer
        {
            public StyledButtonStyle StyleType;
            public StyledButtonStyleSO Style;
        }
    }
}
