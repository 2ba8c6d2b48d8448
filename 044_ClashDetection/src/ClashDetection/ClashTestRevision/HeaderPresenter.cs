/*
 * Keeps the width of one resizable column header in the revision table and keeps its
 * ResizableHeader view in step. At construction each header takes its default, minimum and maximum
 * width from HeadersBuilderHelper, based on its column type. Every later resize goes through
 * SetWidth, which clamps the value before passing it to the view. Mouse hover queries go straight
 * to the view.
 */
using System;
using UnityEngine;

namespace ClashDetection.ClashTestRevision
{
    public class HeaderPresenter : ResizableColumnBuilder.IHeader
    {
        public enum eHeaderType
        {
            Number = 0,
            DateTime,
            Author,
            TotalClashes,
            ClashGroups,
            Issues,
            Compatibility
        }

        public float Width { get; private set; }
        public float MaxWidth { get; set; }
        public float MinWidth { get; private set; }
        public eHeaderType Type { get; private set; }

        private ResizableHeader view;

        public HeaderPresenter(ResizableHeader view, eHeaderType type)
        {
            this.view = view;
            Type = type;
            Width = HeadersBuilderHelper.GetWidth(type);
            MinWidth = HeadersBuilderHelper.GetMinWidth(type);
            MaxWidth = HeadersBuilderHelper.GetMaxWidth(type);
            view.SetWidth(Width);
        }

        public ResultsPanel.eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            return view.GetHoverHandler(mousePos);
        }

        public void SetWidth(float w)
        {
            // A MaxWidth of zero or less means no upper bound. For example, a DateTime header
            // asked for 20 becomes 50 and one asked for 900 stays 900, while a Number header asked
            // for 900 becomes 400.
            Width = Mathf.Clamp(w, MinWidth, MaxWidth > 0 ? MaxWidth : float.MaxValue);
            view.SetWidth(Width);
        }

        public void SetPosition(float x)
        {
            view.SetPosition(x);
        }
    }

    public static class HeadersBuilderHelper
    {
        public static float GetWidth(HeaderPresenter.eHeaderType type)
        {
            switch (type)
            {
                case HeaderPresenter.eHeaderType.DateTime: return 240.0f;
                case HeaderPresenter.eHeaderType.Author: return 140.0f;
                case HeaderPresenter.eHeaderType.Number: return 50.0f;
                case HeaderPresenter.eHeaderType.Compatibility: return 170.0f;
                default: return 100.0f;
            }
        }

        public static float GetMinWidth(HeaderPresenter.eHeaderType type)
        {
            // Every column type has the same 50-unit minimum width.
            return 50.0f;
        }

        public static float GetMaxWidth(HeaderPresenter.eHeaderType type)
        {
            // Zero means no cap, so Number is the only type with a maximum width.
            switch (type)
            {
                case HeaderPresenter.eHeaderType.Number: return 400.0f;
                default: return 0.0f;
            }
        }
    }
}
