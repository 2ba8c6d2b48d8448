/*
 * A separator view that shows an optional label and sets its own height. Its two serialized
 * heights are exposed so callers can choose which one to pass to Refresh.
 */
using info;
using ui6;
using UnityEngine;

namespace com.evvirel.shared.Runtime
{
    public class DelimeterView5 : BaseView5, IDelimiterView, IViewPrefab
    {
        [SerializeField] RectTransform heightElement;
        [SerializeField] GameObject labelElement;
        [SerializeField] ZText label;

        [SerializeField] float heightWithText;
        [SerializeField] float heightWithoutText;

        public float HeightWithoutText => heightWithoutText;
        public float HeightWithText => heightWithText;

        public void Refresh(string text, bool labelVisible, float height)
        {
            label.text = text;
            labelElement.SetActive(labelVisible);
            // Resizes along the vertical axis only and keeps the current anchors.
            heightElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }
    }
}
