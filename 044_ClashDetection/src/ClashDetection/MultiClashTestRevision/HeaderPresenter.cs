/*
 * Keeps the width of one resizable column header in the multi-test revision table, with a Name
 * column first in the enum. At construction each header takes its default, minimum and maximum
 * width from HeadersBuilderHelper, based on its type. SetWidth clamps every later resize before
 * updating the ResizableHeader view, and hover queries go straight to the view.
 */
using System;
using UnityEngine;

namespace ClashDetection.MultiClashTestRevision
{
    public class HeaderPresenter : ResizableColumnBuilder.IHeader
    {
        public enum eHeaderType
        {
            Name = 0,
            Number,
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
            // A MaxWidth of zero or less means no upper bound. For example, a Name header asked
            // for 60 becomes 100, and a Number header asked for 500 becomes 400.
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
                case HeaderPresenter.eHeaderType.Name: return 140.0f;
                case HeaderPresenter.eHeaderType.DateTime: return 240.0f;
                case HeaderPresenter.eHeaderType.Author: return 140.0f;
                case HeaderPresenter.eHeaderType.Number: return 50.0f;
                case HeaderPresenter.eHeaderType.Compatibility: return 170.0f;
                default: return 100.0f;
            }
        }

        public static float GetMinWidth(HeaderPresenter.eHeaderType type)
        {
            switch (type)
            {
                // Name has a minimum width of 100; every other type uses 50.
                case HeaderPresenter.eHeaderType.Name: return 100.0f;
                default: return 50.0f;
            }
        }

        public static float GetMaxWidth(HeaderPresenter.eHeaderType type)
        {
            switch (type)
            {
                // Only Number is capped; zero means no cap.
                case HeaderPresenter.eHeaderType.Number: return 400.0f;
                default: return 0.0f;
            }
        }
    }
}
