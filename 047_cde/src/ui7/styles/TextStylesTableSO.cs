/*
 * Asset, created from the editor menu, that lists text styles and holds two config tables, exposed
 * as Full_TextConfigsTable and Mobile_TextConfigsTable, together with a source JSON asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui7.styles
{
    [CreateAssetMenu(menuName = "Semantic/TextStylesTable")]
    public class TextStylesTableSO : ScriptableObject
    {
        public IReadOnlyList<TextStyleSO> Styles => styles;

        [SerializeField] private List<TextStyleSO> styles = new List<TextStyleSO>();
        
        [SerializeField] private TextConfigsTableSO cyteMexConfigs;
        public TextConfigsTableSO Full_TextConfigsTable => cyteMexConfigs;

        [SerializeField] private TextConfigsTableSO evvirelMobileConfigs;
        public TextConfigsTableSO Mobile_TextConfigsTable => evvirelMobileConfigs;

        /// <summary>
        /// Returns the table behind Full_TextConfigsTable, which is the one TextStyleSO resolves
        /// its keys against.
        /// </summary>
        public TextConfigsTableSO GetConfigs()
        {
            return cyteMexConfigs;
        }
        
        [Header("JSON")]
        public TextAsset json;
    }
}
