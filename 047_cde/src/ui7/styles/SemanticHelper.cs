/*
 * Resolves semantic color names to colors. A "category/style/state" string, or its separate parts,
 * is looked up in the semantic table, which returns a per-state color element. Three table assets
 * are loaded from Resources by fixed name and cached in static fields. Failures at any step return
 * SemanticLink.NoneColor rather than throwing.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;


namespace ui7.styles
{
    public static class SemanticHelper
    {
        public const string COLOR_TABLE_NAME = "MainColorTableSO";
        public const string SEMANTIC_TABLE_NAME = "MainSemanticTableSO";
        public const string TEXT_STYLE_TABLE_NAME = "TextStylesTable";

        /// <summary>
        /// Each segment allows word characters, '-' and a literal '|'. For example,
        /// "text/primary/hover" gives category "text", style "primary" and state "hover".
        /// </summary>
        private static readonly Regex semanticColorRegex = new Regex(@"\b(?<category>[\w|-]*)/(?<style>[\w|-]*)/(?<state>[\w|-]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// These caches use Unity's null check, so an asset that was unloaded or destroyed is
        /// loaded again on the next access.
        /// </summary>
        private static ColorTableSO _colorTable;
        private static TextStylesTableSO _textStylesTable;
        private static SemanticTableSO _semanticTable;

        public static TextStylesTableSO TextStylesTable
        {
            get
            {
                if (_textStylesTable == null)
                {
                    _textStylesTable = Resources.Load<TextStylesTableSO>(TEXT_STYLE_TABLE_NAME);
                }
                return _textStylesTable;
            }
        }

        public static ColorTableSO ColorTable
        {
            get
            {
                if (_colorTable == null)
                {
                    _colorTable = Resources.Load<ColorTableSO>(COLOR_TABLE_NAME);
                }
                return _colorTable;
            }
        }

        public static SemanticTableSO SemanticTable
        {
            get
            {
                if (_semanticTable == null)
                {
                    _semanticTable = Resources.Load<SemanticTableSO>(SEMANTIC_TABLE_NAME);
                }
                return _semanticTable;
            }
        }

        public static Color GetColorWithFallback(this SemanticLink link)
        {
            // A null link falls back to the default-state primary text color.
            return link?.GetColor() ?? GetPrimaryColorOrNone();
        }

        public static Color GetPrimaryColorOrNone()
        {
            return GetColorOrNone("text", "primary", StatesEnum.Default);
        }

        public static Color GetColorOrNone(string semantic)
        {
            var match = semanticColorRegex.Match(semantic);

            if (!match.Success)
            {
                return SemanticLink.NoneColor;
            }

            var categoryGroup = match.Groups["category"];

            if (!categoryGroup.Success)
            {
                return SemanticLink.NoneColor;
            }

            var styleGroup = match.Groups["style"];

            if (!styleGroup.Success)
            {
                return SemanticLink.NoneColor;
            }

            var stateGoup = match.Groups["state"];

            // State parsing ignores case, and an unparsable state falls back to Default instead of
            // failing the lookup: "text/primary/bogus" resolves as text/primary in the Default
            // state.
            if (!stateGoup.Success || !Enum.TryParse(stateGoup.Value, true, out StatesEnum state))
            {
                state = StatesEnum.Default;
            }

            return GetColorOrNone(categoryGroup.Value, styleGroup.Value, state);
        }

        public static Color GetColorOrNone(string category, string style, StatesEnum state)
        {
            // A missing table asset is handled like a missing entry.
            SemanticTableElementSO element = SemanticTable != null ? SemanticTable.GetConfig(category, style) : null;
            if (element == null)
            {
                return SemanticLink.NoneColor;
            }
            
            return element.GetColor(state);
        }
    }
}
