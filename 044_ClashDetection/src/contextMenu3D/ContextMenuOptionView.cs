/*
 * Unity component for one context-menu option. It forwards clicks on its container to OnClicked,
 * shows a caption with an optional key tip, and measures its text so a parent can size and lay out
 * the option. GetWidth reports the natural width of both labels together. RefreshLayout then gives
 * the key tip its measured width at the right edge and hands the rest of the parent's width to the
 * caption.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using ui6;

namespace contextMenu3D
{
    public class ContextMenuOptionView : MonoBehaviour
    {
        [SerializeField] Element container;
        [SerializeField] Element caption;
        [SerializeField] Element keyTipCaption;

        /// <summary>
        /// Scratch content shared by every GetTextWidth call, so measuring does not allocate a new
        /// GUIContent each time.
        /// </summary>
        readonly GUIContent contentCache = new GUIContent();

        public event Action OnClicked;


        void Awake()
        {
            container.clickCallback += () => OnClicked?.Invoke();
        }

        public void Refresh(string text, string keyTip)
        {
            caption.Title = text;
            keyTipCaption.Title = keyTip;
            // The key tip label is switched off when there is no key tip text.
            keyTipCaption.enabled = !keyTip.IsNullOrEmpty();
        }
        public void SetPosition(Vector2 position)
        {
            container.setPosition(position);
        }
        public void SetHeight(float height)
        {
            container.setHeight(height);
        }
        public float GetWidth()
        {
            return GetTextWidth(caption) + GetTextWidth(keyTipCaption);
        }
        public void RefreshLayout(iGUIElement parent)
        {
            float parentWidth = parent.positionAndSize.size.x;
            float ktcWidth = GetTextWidth(keyTipCaption);
            // Example: a parent 200 wide and a key tip measured at 40 give the caption width 160,
            // and the key tip sits at x=160 with width 40.
            float captionWidth = parentWidth - ktcWidth;

            var captionRect = caption.positionAndSize;
            captionRect.width = captionWidth;
            caption.positionAndSize = captionRect;
            caption.RefreshVisibleText();
            keyTipCaption.setX(captionWidth);
            keyTipCaption.setWidth(ktcWidth);
        }
        public void RemoveClickListeners()
        {
            // Drops every subscriber at once. The container's click callback stays attached but
            // then invokes nothing.
            OnClicked = null;
        }
        float GetTextWidth(Element component)
        {
            // An empty title measures as 0, so a missing key tip adds no width.
            if (string.IsNullOrEmpty(component.Title))
            {
                return 0;
            }

            contentCache.text = component.Title;
            return component.Style.CalcSize(contentCache).x;
        }
    }
}
