/*
 * Multi-line variant of InputField7 that keeps the caret inside a scroll view and forwards wheel
 * scrolling to it. On each LateUpdate while focused, it checks whether the caret index or the
 * scroll content height changed, and if either did it scrolls so the caret's line lies within the
 * viewport. The caret's offset is built from the text generator's line index and line height plus
 * the layout group's top padding.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui7
{
    public class TextArea7 : InputField7, IScrollHandler
    {
        [SerializeField] private ScrollRect scroll;
        [SerializeField] private VerticalLayoutGroup contentVerticalLayoutGroup;

        /// <summary>
        /// Top padding of the content layout, which sits above the first text line and is added to
        /// every caret offset.
        /// </summary>
        private float topLayoutOffset => contentVerticalLayoutGroup?.padding.top ?? 0;
        /// <summary>
        /// -1 forces a change on the first focused frame; LateUpdate resets it when focus is lost,
        /// so refocusing scrolls to the caret again.
        /// </summary>
        private int lastCursorPosition = -1;
        private float lastScrollContentHeight = 0;

        public virtual void OnScroll(PointerEventData data)
        {
            scroll?.OnScroll(data);
        }

        private void LateUpdate()
        {
            if (inputField == null || !inputField.isFocused)
            {
                lastCursorPosition = -1;
                return;
            }
            
            // The non-short-circuit | runs both checks every frame, so both cached values stay
            // current even when the caret already moved.
            if (CheckCursorPosition() | CheckScrollContentHeight())
            {
                TryScrollToCursor();
            }
        }

        private void TryScrollToCursor()
        {
            // No scrolling when the whole content already fits in the viewport.
            if (scroll.viewport.rect.height > scroll.content.rect.height)
            {
                return;
            }

            // Skipped when the selection runs from the end of the text back to its start.
            if (AreAllSelected())
            {
                return;
            }

            var (cursorOffset, cursorHeight) = GetInputFieldCursorOffsetAndHeight();

            var viewportOffset = UIHelperShared.TopOffset(scroll);

            // Example: viewport height 100 at top offset 200, caret line at 320 with height 20;
            // 340 exceeds 300, so the top offset becomes 320 + 20 - 100 = 240, aligning the line's
            // bottom with the viewport's bottom. A caret line at 150 would set the offset to 150
            // instead.
            if (cursorOffset < viewportOffset)
            {
                UIHelperShared.SetTopOffset(scroll, cursorOffset);
            }
            else if (cursorOffset + cursorHeight > viewportOffset + scroll.viewport.rect.height)
            {
                UIHelperShared.SetTopOffset(scroll, cursorOffset + cursorHeight - scroll.viewport.rect.height);
            }
        }

        private (float cursorOffset, float cursorHeight) GetInputFieldCursorOffsetAndHeight()
        {
            var text = inputField.textComponent;
            var tg = text.cachedTextGenerator;

            if (tg == null || tg.lineCount == 0)
            {
                return (0, 0);
            }

            var charPos = inputField.caretPosition;

            var characterLine = DetermineCharacterLine(charPos, tg);
            var cursorHeight = tg.lines[characterLine].height / text.pixelsPerUnit;

            return (topLayoutOffset + characterLine * cursorHeight, cursorHeight);
        }

        private int DetermineCharacterLine(int charPos, TextGenerator generator)
        {
            for (int i = 0; i < generator.lineCount - 1; i++)
            {
                if (generator.lines[i + 1].startCharIdx > charPos)
                    return i;
            }

            return generator.lineCount - 1;
        }

        private bool AreAllSelected()
        {
            return inputField.selectionAnchorPosition == inputField.text.Length
                && inputField.selectionFocusPosition == 0;
        }

        private bool CheckCursorPosition()
        {
            var cursorPosition = inputField.caretPosition;
            var cursorPositionChanged = cursorPosition != lastCursorPosition;

            if (cursorPositionChanged)
            {
                lastCursorPosition = cursorPosition;
            }

            return cursorPositionChanged;
        }

        private bool CheckScrollContentHeight()
        {
            var scrollContentHeight = scroll.content.rect.height;
            // Height changes of 0.1 or less are ignored so small float differences in layout do
            // not retrigger scrolling.
            var contentSizeChanged = Math.Abs(scrollContentHeight - lastScrollContentHeight) > 0.1f;

            if (contentSizeChanged)
            {
                lastScrollContentHeight = scrollContentHeight;
            }

            return contentSizeChanged;
        }
    }
}
