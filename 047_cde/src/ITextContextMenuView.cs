/*
 * Defines a context menu view laid out by double dispatch: each ILayoutData struct calls
 * view.Layout(this), so the overload matching its type (UI rect transforms or iGUI rects) is
 * chosen at compile time. OpenData bundles one layout with copy, copy-all, paste and cancel
 * callbacks.
 */
using System;
using UnityEngine;

public interface ITextContextMenuView
{
    bool IsVisible { get; }

    public struct UI5LayoutData : ILayoutData
    {
        public RectTransform layoutAnchor;
        public RectTransform safeClickArea;

        public void LayoutIn(ITextContextMenuView view)
        {
            view.Layout(this);
        }
    }

    public struct iGuiLayoutData : ILayoutData
    {
        public Rect iGuiLayoutAnchor;
        public Rect iGuiSafeClickRect;

        public void LayoutIn(ITextContextMenuView view)
        {
            view.Layout(this);
        }
    }

    public interface ILayoutData
    {
        void LayoutIn(ITextContextMenuView view);
    }

    public struct OpenData
    {
        public ILayoutData layoutData;
        public Action copyAction;
        public Action copyAllAction;
        public Action pasteAction;
        public Action cancelAction;
    }

    void Open(OpenData openData);
    void Hide();

    bool IsMousePositionInsideContainer();
    void Layout(UI5LayoutData layoutData);
    void Layout(iGuiLayoutData layoutData);
}
