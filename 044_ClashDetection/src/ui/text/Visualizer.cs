/*
 * Immediate-mode text field that keeps one TextEditor per control id and takes hot and keyboard
 * control from FocusManager. TextField loads the caller's text into the editor, clamps the cursor
 * and the scroll, and then handles a single event. Mouse events place the cursor and select, key
 * events edit the text, and repaint draws a right-to-left converted copy of the text. That copy
 * can first be rewritten by the incorrect-word callback, and its cursor indices are remapped by
 * the corrector and restored after drawing. Edits reach the caller only through the returned
 * string.
 */
using System;
using aux;
using ui.common;
using UnityEngine;
using RTL;

namespace ui.text {

    public static class Visualizer {
        /// <summary>
        /// Shared by all fields and overwritten on each call.
        /// </summary>
        private static UnityFontInfo fontInfo = new UnityFontInfo();
        private static GUIContent editorContent = new GUIContent();

        public static string TextField(Event current, Rect position, int id, string text, bool multiline,
            int maxLength, GUIStyle style, Func<string, int, string> incorrectWordProcessor, Func<int, int> cursorCorrector) {
            // The editor object persists between calls for the same id, which is how the cursor
            // and selection carry over from frame to frame.
            TextEditor textEditor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            if (textEditor == null) return text;
            
            // Text longer than maxLength is cut here; a negative maxLength means no limit.
            textEditor.text = ClampString(text, maxLength);
            textEditor.position = position;
            textEditor.style = style;
            textEditor.multiline = multiline;
            textEditor.controlID = id;
            // Clamping follows the text assignment because the stored indices may point past the
            // end of a shorter caller text.
            textEditor.ClampPos2();
            textEditor.RecalculateScrollOffset();

            var used = false;
            switch (current.type) {
            case EventType.MouseDown:
                if (position.Contains(current.mousePosition)) {
                    Singleton<FocusManager>.Instance.HotControl = id;
                    textEditor.MoveCursorToPosition(current.mousePosition);
                    // A double-click selects a word and a triple-click selects a paragraph; each
                    // then makes dragging extend the selection by whole units.
                    if (current.clickCount == 2 && GUI.skin.settings.doubleClickSelectsWord) {
                        textEditor.SelectCurrentWord();
                        textEditor.DblClickSnap(TextEditor.DblClickSnapping.WORDS);
                        textEditor.MouseDragSelectsWholeWords(true);
                    }
                    if (current.clickCount == 3 && GUI.skin.settings.tripleClickSelectsLine) {
                        textEditor.SelectCurrentParagraph();
                        textEditor.MouseDragSelectsWholeWords(true);
                        textEditor.DblClickSnap(TextEditor.DblClickSnapping.PARAGRAPHS);
                    }
                }
                break;
            case EventType.MouseUp:
                if (Singleton<FocusManager>.Instance.HotControl == id) {
                    textEditor.MouseDragSelectsWholeWords(false);
                    Singleton<FocusManager>.Instance.HotControl = 0;
                }
                break;
            case EventType.MouseDrag:
                if (Singleton<FocusManager>.Instance.HotControl == id) {
                    // Shift-drag only moves the cursor, while a plain drag extends the selection.
                    if (current.shift) textEditor.MoveCursorToPosition(current.mousePosition);
                    else textEditor.SelectToPosition(current.mousePosition);
                }
                break;
            case EventType.KeyDown:
                // Keys are ignored unless FocusManager gives this field keyboard control.
                if (FocusManager.Instance.KeyboardControl != id) break;
                if (textEditor.HandleKeyEvent(current)) {
                    used = true;
                }
                else {
                    // Tab, and plain Enter in a single-line field, return the original text
                    // without any edit.
                    if (current.keyCode == KeyCode.Tab || current.character == '\t') {
                        return text;
                    }

                    var character = current.character;
                    // Alt+Enter still goes on to be inserted as a newline in a single-line field.
                    if (character == '\n' && !multiline && !current.alt) {
                        return text;
                    }

                    var font = style.font;
                    if (font == null) font = GUI.skin.font;
                    // Characters the font lacks are dropped; the skin font is used when the style
                    // has none.
                    if (font.HasCharacter(character) || character == '\n') {
                        textEditor.Insert(character);
                        used = true;
                    }
                    else if (character == 0 && Input.compositionString.Length > 0) {
                        textEditor.ReplaceSelection(string.Empty);
                        used = true;
                    }
                }

                if (used) {
                    GUI.changed = true;
                }

                // The only place where edits flow back into the returned text, clamped again.
                text = ClampString(textEditor.text, maxLength);
                break;
            case EventType.Repaint:
                // These font settings feed the multiline RTL conversion, which is given the field
                // width.
                fontInfo.Font = textEditor.style.font;
                fontInfo.FontSize = textEditor.style.fontSize;
                fontInfo.FontStyle = textEditor.style.fontStyle;
                var controlHasFocus = FocusManager.Instance.KeyboardControl == id;
                // The word processor receives the logical text and cursor index, before the RTL
                // conversion.
                var textToUse = incorrectWordProcessor?.Invoke(text, textEditor.cursorIndex) ?? text;
                textToUse = multiline ? UnityHelpersShared.RTLConvert(textToUse, position.width,
                        fontInfo, false)
                    : UnityHelpersShared.RTLConvert(textToUse);
                var wordWrapBackup = textEditor.style.wordWrap;
                var cursorIndexBackup = textEditor.cursorIndex;
                var selectCursorIndexBackup = textEditor.selectIndex;

                // Only a focused field swaps the editor text for the display copy, so the cursor
                // is drawn against the converted text at indices mapped by the corrector.
                if (controlHasFocus) {
                    var correctedCursorIndex = cursorCorrector?.Invoke(textEditor.cursorIndex) ?? textEditor.cursorIndex;
                    var correctedSelectIndex = cursorCorrector?.Invoke(textEditor.selectIndex) ?? textEditor.selectIndex;
                    textEditor.text = textToUse;
                    textEditor.cursorIndex = correctedCursorIndex;
                    textEditor.selectIndex = correctedSelectIndex;
                }
                if (UnityHelpersShared.IsRTLEnabled) textEditor.style.wordWrap = false;
                // The disposer restores wrap and both indices on every exit, including the break
                // for unfocused fields; the editor text is left converted, and the next call
                // assigns it again.
                using (new ActionDisposer(() => {
                    textEditor.style.wordWrap = wordWrapBackup;
                    textEditor.cursorIndex = cursorIndexBackup ;
                    textEditor.selectIndex = selectCursorIndexBackup ;
                })) {
                    if (!controlHasFocus) {
                        style.Draw(position, textToUse, false, false, false, false);
                        break;
                    }

                    textEditor.DrawCursor(textToUse);
                }
                break;
            }
            return text;
        }

        private static string ClampString(string text, int maxLength) {
            // Example: "abcdef" with maxLength 4 gives "abcd"; null, empty or a negative maxLength
            // returns the input as it is.
            if (string.IsNullOrEmpty(text) || (maxLength < 0)) {
                return text;
            }

            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static void ClampPos2(this TextEditor editor) {
            // Null text counts as length 0, so both indices fall to 0.
            var length = !string.IsNullOrEmpty(editor.text) ? editor.text.Length : 0;
            editor.cursorIndex = Mathf.Clamp(editor.cursorIndex, 0, length);
            editor.selectIndex = Mathf.Clamp(editor.selectIndex, 0, length);
        }
        
        private static void RecalculateScrollOffset(this TextEditor editor) {
            // Only single-line fields get horizontal scroll adjustment here.
            if (editor.multiline) {
                return;
            }
            editorContent.text = editor.text;
            const float offsetFix = 0.6f;
            var zero = 0f;
            var zerof = 0f;
            var scrollOffsetTemp = editor.scrollOffset;
            var rect1 = new Rect(zero, zerof, editor.position.width, editor.position.height);
            editor.graphicalCursorPos = editor.style.GetCursorPixelPosition(rect1, editorContent, editor.cursorIndex);
            var rect2 = editor.style.padding.Remove(editor.position);
            var sizeOfText = editor.style.CalcSize(editorContent).x;
            // Text that fits within the width plus the 0.6 tolerance resets the scroll to 0.
            if (sizeOfText < editor.position.width + offsetFix) {
                editor.scrollOffset.x = 0;
                return;
            }
            var viewRight = editor.scrollOffset.x + rect2.width;

            // Example: padded width 100, scroll 0, cursor at 120: 120.6 > 100, so the scroll
            // becomes 120 - 100 + 0.6 = 20.6.
            if (editor.graphicalCursorPos.x + offsetFix > viewRight) {
                scrollOffsetTemp.x = editor.graphicalCursorPos.x - rect2.width + offsetFix;
            }

            // A cursor left of the visible start scrolls back so that it sits at the left padding.
            if (editor.graphicalCursorPos.x < editor.scrollOffset.x + editor.style.padding.left) {
                scrollOffsetTemp.x = editor.graphicalCursorPos.x - editor.style.padding.left;
            }

            // The scroll is assigned only when it differs beyond float tolerance.
            if (!Mathf.Approximately(scrollOffsetTemp.x, editor.scrollOffset.x)) {
                editor.scrollOffset = scrollOffsetTemp;
            }
        }
    }
}
