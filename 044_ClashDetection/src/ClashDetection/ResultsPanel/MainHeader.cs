/*
 * Main header whose width is its LayoutElement's minWidth. SetWidth raises the value to at least
 * MainHeaderMinWidth and copies it, rounded, into ClashResultsColumnsHelper.MainHeaderWidth so
 * that SaveData persists it; for example, 120 becomes 150.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.ResultsPanel
{
    public class MainHeader : MainHeaderBase
    {
        [SerializeField] private LayoutElement LayoutElement;

        public override float Width => LayoutElement.minWidth;
        public override int MinWidth => ClashResultsColumnsHelper.MainHeaderMinWidth;

        public override void SetWidth(float value)
        {
            value = Mathf.Max(value, ClashResultsColumnsHelper.MainHeaderMinWidth);
            ClashResultsColumnsHelper.MainHeaderWidth = Mathf.RoundToInt(value);
            LayoutElement.minWidth = value;
        }
    }
}
