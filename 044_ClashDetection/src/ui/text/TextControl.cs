/*
 * Wraps Unity's immediate-mode text field as a layout element that owns the text, keeps its focus
 * state in FocusManager, and displays a clipped, link-coloured copy while unfocused.
 * EventDispatcher gets every GUI event: mouse presses inside the rect and key presses while
 * focused are queued with LayoutManager, and ProcessEvent routes them to ProcessClick and
 * ProcessKeyDown. Repaint and most other events go through TextFieldBehaviour. Those paths all end
 * in UnityEventDispatcher, which briefly overrides global GUI skin and keyboard-control state,
 * calls Visualizer.TextField, restores that state and writes any edit back through Value. Clicks
 * can open http or file links, and an optional spell checker highlights words and offers
 * replacements from a right-click menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using static iGUI.iGUIElement;
using RangeInt = UnityEngine.RangeInt;

namespace ui.text
{
    /// <summary>
    /// Derived controls set multiline, which switches sizing, height measuring and caret alignment
    /// to their wrapped, vertical forms.
    /// </summary>
    public abstract class TextControl : Element
    {
        /// <summary>
        /// Passed unchanged to Visualizer.TextField as its length argument; this class applies no
        /// limit of its own.
        /// </summary>
        [SerializeField] private int maxLength = -1;
        /// <summary>
        /// Applied once in Awake, and only when Value is still empty, through ValueSilent so no
        /// change callback fires.
        /// </summary>
        [SerializeField] private string InitialValue = string.Empty;
        /// <summary>
        /// Placeholder drawn on Repaint while the control is unfocused and its visible text is
        /// empty; ChangeEmptyText replaces it at runtime.
        /// </summary>
        [SerializeField] private string EmptyText = string.Empty;
        /// <summary>
        /// UpdateTextColor uses this as labelColor while the control is unfocused and Value is
        /// empty.
        /// </summary>
        [SerializeField] private Color EmptyTextColor = Color.gray;
        /// <summary>
        /// When set, edits returned by the text field are not written back to Value, and link
        /// clicks keep working even while focused.
        /// </summary>
        public bool readOnly;

        /// <summary>
        /// Colour UpdateTextColor restores when the control is focused or has text; Awake captures
        /// it from labelColor and the LabelColor setter keeps it in step.
        /// </summary>
        [NonSerialized] private Color defaultTextColor = Color.black;
        public Color DefaultTextColor
        {
            get => defaultTextColor;
            set
            {
                // Equal colours skip the recolour; otherwise the new colour is shown at once
                // unless the empty-text colour applies.
                if (defaultTextColor == value) return;
                defaultTextColor = value;
                UpdateTextColor();
            }
        }
        protected bool multiline;

        /// <summary>
        /// Routes the element's title through Value, so title changes also pass ShouldChangeValue
        /// and raise the change or reject callbacks.
        /// </summary>
        public override string Title
        {
            get => Value;
            set
            {
                if (Value == value)
                {
                    return;
                }

                Value = value;
            }
        }
        /// <summary>
        /// Id is the key for the TextEditor state object and the keyboardControl value, so an equal
        /// assignment is skipped before reaching the base setter.
        /// </summary>
        public override int Id
        {
            get => base.Id;
            protected set
            {
                if (Id == value)
                {
                    return;
                }
                base.Id = value;
            }
        }
        /// <summary>
        /// Also stores the colour as the default so a later UpdateTextColor does not swap back to
        /// an older colour.
        /// </summary>
        public override Color LabelColor
        {
            get => base.LabelColor;
            set
            {
                base.LabelColor = value;
                defaultTextColor = value;
            }
        }

        /// <summary>
        /// Selection colour swapped into the skin during each dispatch; Start reads it from the
        /// root skin, and ShowContextMenu replaces it with the colour returned by the spell
        /// checker.
        /// </summary>
        private Color selectionColor;

        /// <summary>
        /// Raised from OnFocusedControlChanged when this control becomes the focused one.
        /// </summary>
        [HideInInspector] [NonSerialized]
        public Action<TextControl> focusCallback;
        /// <summary>
        /// Raised from OnFocusedControlChanged when this control stops being the focused one.
        /// </summary>
        [HideInInspector]
        [NonSerialized]
        public Action<TextControl> unFocusCallback;
        [HideInInspector]
        [NonSerialized]
        public Action<TextControl> enterKeyCallback;
        /// <summary>
        /// Raised by ProcessKeyDown for key presses the text field left unused, unless Tab was
        /// taken by tabKeyPressedCallback.
        /// </summary>
        [HideInInspector]
        [NonSerialized]
        public Action<EventWrapper> keyPressedCallback;
        /// <summary>
        /// Raised by the Value setter only when the stored text actually changed.
        /// </summary>
        [HideInInspector]
        [NonSerialized]
        public Action<TextControl> valueChangeCallback;
        /// <summary>
        /// Raised by the Value setter when a different text was assigned but the stored text stayed
        /// the same, as when ShouldChangeValue refuses it.
        /// </summary>
        [HideInInspector]
        [NonSerialized]
        public Action<TextControl> OnRejectValueChange;

        /// <summary>
        /// When subscribed, Tab is consumed and keyPressedCallback is not raised for it.
        /// </summary>
        [HideInInspector]
        public event Action tabKeyPressedCallback;
        /// <summary>
        /// Receives the old and the proposed text; false blocks the change. With several
        /// subscribers, only the last one's result counts, as with any multicast Func.
        /// </summary>
        public event Func<string, string, bool> ShouldChangeValue;

        /// <summary>
        /// Per-control opt-in; highlighting also needs the global setting, as IsSpellCheckerEnabled
        /// combines the two.
        /// </summary>
        [SerializeField]
        private bool enabledSpellChecker;
        private bool IsSpellCheckerEnabled => enabledSpellChecker && SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value;
        /// <summary>
        /// Set in Start in play mode. OnEnable runs before Start, so the first OnEnable leaves the
        /// setting event alone, and later disable/enable pairs unsubscribe and resubscribe.
        /// </summary>
        [NonSerialized] private bool spellCheckerSubscribed;

        /// <summary>
        /// Ignores the argument and recomputes rich text from both flags, so a control that never
        /// opted in stays plain.
        /// </summary>
        private void OnSpellCheckerActiveChanged(bool value)
        {
            style.richText = IsSpellCheckerEnabled;
        }

        /// <summary>
        /// Reused by the context-menu replacement to splice the chosen word into Value.
        /// </summary>
        private StringBuilder buffer = new StringBuilder(1024);

        [NonSerialized]
        private string _value = string.Empty;
        /// <summary>
        /// Example: if ShouldChangeValue refuses "abc" → "abd", ValueSilent stays "abc", so the
        /// first test fails and the second raises OnRejectValueChange. Assigning null to an empty
        /// control also reaches the reject branch, since null is stored as empty.
        /// </summary>
        public string Value
        {
            get => ValueSilent;
            set
            {
                var oldValue = ValueSilent;
                ValueSilent = value;
                if (oldValue != ValueSilent)
                {
                    valueChangeCallback?.Invoke(this);
                }
                else if (oldValue != value)
                {
                    OnRejectValueChange?.Invoke(this);
                }
            }
        }
        /// <summary>
        /// Changes the text without raising callbacks: null becomes empty, equal text returns
        /// early, a veto returns early, and otherwise the colour and the base title are updated.
        /// </summary>
        public string ValueSilent
        {
            get => _value;
            set
            {
                value = value ?? string.Empty;
                if (_value == value)
                {
                    return;
                }

                if (ShouldChangeValue?.Invoke(_value, value) == false)
                {
                    return;
                }

                _value = value;
                UpdateTextColor();
                base.Title = value;
            }
        }

        private IFormatProvider _formatProvider;
        /// <summary>
        /// Falls back to the invariant culture when none is set.
        /// </summary>
        public IFormatProvider FormatProvider
        {
            get => _formatProvider ?? CultureInfo.InvariantCulture;
            set => _formatProvider = value;
        }

        /// <summary>
        /// While focused the raw Value is edited. Otherwise the cached _visibleText is shown, built
        /// in the setter by formatting, clipping and optional link colouring.
        /// </summary>
        public override string VisibleText
        {
            get => Focused ? Value : _visibleText;
            protected set
            {
                // Formatting a string through "{0}" yields the same text, with null becoming
                // empty.
                var formattedValue = string.Format(FormatProvider, "{0}", value);
                var wouldBeVisibleText = Clip(formattedValue);
                // Links are coloured after Clip, so clipping measures the plain text and only the
                // kept part gets color tags.
                var clippedValue = Hyperlinks ? ConvertURLsToHyperlinks(wouldBeVisibleText) : wouldBeVisibleText;
                if (_visibleText == clippedValue)
                {
                    return;
                }

                _visibleText = clippedValue;
            }
        }

        private string _convertedText;
        /// <summary>
        /// Last highlighted text from the spell checker, returned by HighlightIncorrectWords and
        /// exposed as RenderedText.
        /// </summary>
        private string _renderedText;
        /// <summary>
        /// Ranges of misspelled words in the last checked text; CursorCorrector maps caret
        /// positions through them.
        /// </summary>
        private ICollection<RangeInt> _incorrectedWordIndexes;
        /// <summary>
        /// Cache passed by reference to SpellChecker.DetermineIncorrectedWords and read back for
        /// the text it holds.
        /// </summary>
        private UnityEngine.UI.InputField.ParamsOfEditedText textParamsCache;

        /// <summary>
        /// Called after a word replacement, because the cached ranges and parameters describe the
        /// text as it was before.
        /// </summary>
        private void ResetRenderingCache()
        {
            _incorrectedWordIndexes = null;
            textParamsCache.Reset();
        }

        /// <summary>
        /// Passed to Visualizer.TextField so caret positions in plain text can be corrected against
        /// the highlighted text.
        /// </summary>
        private int CursorCorrector(int planeTextCursorPosition) =>
            SpellChecker.CursorCorrector(planeTextCursorPosition, 0, _incorrectedWordIndexes);

        /// <summary>
        /// Outside play mode the text is returned untouched. Otherwise the checker returns a range
        /// collection, and only when it is a different object from the cached one is the markup
        /// rebuilt; else the previous _renderedText is reused.
        /// </summary>
        private string HighlightIncorrectWords(string text, int caretPosition)
        {
            if (!Application.isPlaying)
            {
                return text;
            }

            var updatedIncorrectWordIndexes =
                SpellChecker.DetermineIncorrectedWords(
                    new UnityEngine.UI.InputField.ParamsOfEditedText
                    {
                        text = text,
                        caretPosition = caretPosition,
                        modificationTime = Time.realtimeSinceStartup
                    },
                    ref textParamsCache,
                    _incorrectedWordIndexes);
            if (updatedIncorrectWordIndexes != _incorrectedWordIndexes)
            {
                _incorrectedWordIndexes = updatedIncorrectWordIndexes;
                _renderedText = SpellChecker.HighlightIncorrectWords(textParamsCache.text, 0, _incorrectedWordIndexes);
            }

            return _renderedText;
        }

        public override string RenderedText => _renderedText;

        /// <summary>
        /// Rebuilds the unfocused display cache from the current Value.
        /// </summary>
        public override void RefreshVisibleText()
        {
            VisibleText = Value;
        }

        public void ChangeEmptyText(string newEmptyText)
        {
            EmptyText = newEmptyText;
            RefreshVisibleText();
        }

        /// <summary>
        /// Skipped outside play mode. Example: unfocused with Value "" shows EmptyTextColor; after
        /// focusing, or once any text is typed, defaultTextColor returns.
        /// </summary>
        private void UpdateTextColor()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            if (!Focused && string.IsNullOrEmpty(Value))
            {
                labelColor = EmptyTextColor;
            }
            else
            {
                labelColor = defaultTextColor;
            }
        }

        public override bool IsMouseOver => iGUIRoot.mouseOverElement == this;

        /// <summary>
        /// A single-line control keeps its current rect height; a multiline one measures Value with
        /// its style at the current rect width.
        /// </summary>
        public float RequiredHeight()
        {
            if (!multiline)
            {
                return rect.height;
            }

            temporaryContent.text = Value;
            return style.CalcHeight(temporaryContent, rect.width);
        }

        /// <summary>
        /// MouseUp and MouseDrag are dropped while the suggestion menu is open, so the selected
        /// word under the menu is not changed by the mouse; Repaint always reaches the text field,
        /// and other event types do nothing here.
        /// </summary>
        private void TextFieldBehaviour(Event current)
        {
            UpdateCursorOnTablets();
            switch (current.type)
            {
                case EventType.MouseUp:
                case EventType.MouseDrag:
                    if (IsContextMenuVisible)
                    {
                        return;
                    }
                    UnityEventDispatcher(current);
                    break;
                case EventType.Repaint:
                    UnityEventDispatcher(current);
                    break;
            }
        }

        private void UpdateCursorOnTablets()
        {
        }

        public void focus()
        {
            focus(true);
        }

        /// <summary>
        /// Does nothing while inactive. Otherwise it makes this the focused control and ties the
        /// TextEditor to Id; on iPhone and Android the caret is left alone, elsewhere it goes to
        /// the end or selects all per selectAllWhenFocused.
        /// </summary>
        public void focus(bool changeCaretPosition)
        {
            if (!Active)
            {
                return;
            }

            FocusManager.Instance.FocusedControl = this;
            Editor.controlID = Id;
            if (changeCaretPosition && Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android)
            {
                if (!selectAllWhenFocused)
                {
                    Editor.MoveTextEnd();
                }
                else
                {
                    Editor.SelectAll();
                }
            }
        }

        /// <summary>
        /// Clears focus only when this control holds it, so it cannot unfocus another control.
        /// </summary>
        public virtual void unFocus()
        {
            if (!Focused)
            {
                return;
            }

            FocusManager.Instance.FocusedControl = null;
        }

        /// <summary>
        /// Reports false while no FocusManager instance exists.
        /// </summary>
        public bool Focused => FocusManager.Instance != null && FocusManager.Instance.FocusedControl == this;

        /// <summary>
        /// Subscribed in OnEnable; the text colour is refreshed only for the control that lost or
        /// gained focus.
        /// </summary>
        private void OnFocusedControlChanged(TextControl previous, TextControl current)
        {
            if (previous == this)
            {
                unFocusCallback?.Invoke(this);
            }
            else if (current == this)
            {
                focusCallback?.Invoke(this);
            }

            if (previous == this || current == this)
            {
                UpdateTextColor();
            }
        }

        /// <summary>
        /// Wrapped or multiline text takes the full maxWidth and its height at that width;
        /// single-line text takes the style's minimum width and its height at that width.
        /// </summary>
        protected override Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
        {
            if (style.wordWrap || multiline)
            {
                size.x = maxWidth;
                size.y = style.CalcHeight(content, maxWidth);
            }
            else
            {
                style.CalcMinMaxWidth(content, out size.x, out maxWidth);
                size.y = style.CalcHeight(content, size.x);
            }

            return size;
        }

        /// <summary>
        /// Compares only along the axis that can overflow, with Approximately absorbing float error
        /// at equal sizes.
        /// </summary>
        protected override bool MatchSize(Vector2 textSize, Vector2 elementSize)
        {
            if (style.wordWrap || multiline)
            {
                return textSize.y < elementSize.y || Mathf.Approximately(textSize.y, elementSize.y);
            }

            return textSize.x < elementSize.x || Mathf.Approximately(textSize.x, elementSize.x);
        }

        public override void onCreate()
        {
            base.onCreate();
            // The control later changes this style's alignment and richText.
            style = getCopyStyle("textField");
        }

        /// <summary>
        /// Captures labelColor as the default colour before InitialValue is applied.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            shouldBeLocalized = false;
            defaultTextColor = labelColor;

            if (string.IsNullOrEmpty(Value))
            {
                ValueSilent = InitialValue;
            }
        }

        /// <summary>
        /// Sets the first colour, then turns on rich text when highlighting is active, subscribes
        /// to the global spell-checker setting in play mode, and reads the selection colour from
        /// the root skin.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            UpdateTextColor();

            if (IsSpellCheckerEnabled)
            {
                // Highlighting adds markup, so the style must render rich text while the spell
                // checker is on; the change handler keeps this in step with the setting.
                style.richText = true;
            }

            if (Application.isPlaying)
            {
                SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.OnChanged += OnSpellCheckerActiveChanged;
                spellCheckerSubscribed = true;
            }

            if (iGUIRoot.instance != null)
            {
                // Without a root instance, selectionColor keeps its default of zero in all
                // channels.
                selectionColor = iGUIRoot.instance.guiSkin.settings.selectionColor;
            }
        }

        private static readonly Regex fileRegex = new Regex(@"(?<hyperLink>\b((file)://)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
        // (?<!<\s*(?:color)\b[^<]*) allows convert www: and http: but denies http in color tags
        private static readonly Regex hyperLinkRegex = new Regex(@"(?<!<\s*(?:color)\b[^<]*)(\b((http|https|file)://|www\.)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
        private static readonly Regex urlRegex = new Regex(@"(?<hyperLink>\b((http|https)://|www\.)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
        private static readonly Regex fileInDoubleQuatesRegex = new Regex(@"""file://.*?""", RegexOptions.CultureInvariant);

        /// <summary>
        /// Requests a keyboard-focusable control id so Unity's text field and keyboardControl can
        /// target this control.
        /// </summary>
        protected override int GenerateId()
        {
            return GUIUtility.GetControlID(hint, FocusType.Keyboard);
        }

        /// <summary>
        /// The TextEditor state that Unity keeps for this Id; focus, the context menu and the text
        /// field share it.
        /// </summary>
        public TextEditor Editor => (TextEditor) GUIUtility.GetStateObject(typeof(TextEditor), Id);

        /// <summary>
        /// Resubscribes to focus changes, and to the spell-checker setting once Start has
        /// subscribed, restoring rich text when highlighting applies.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (FocusManager.Instance != null)
            {
                FocusManager.Instance.OnFocusedControlChanged += OnFocusedControlChanged;
            }
            if (spellCheckerSubscribed)
            {
                SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.OnChanged += OnSpellCheckerActiveChanged;
                if (IsSpellCheckerEnabled)
                {
                    style.richText = true;
                }
            }
        }

        /// <summary>
        /// Unsubscribes so a disabled control ignores focus and setting changes.
        /// </summary>
        protected virtual void OnDisable()
        {
            if (FocusManager.Instance != null)
            {
                FocusManager.Instance.OnFocusedControlChanged -= OnFocusedControlChanged;
            }
            if (spellCheckerSubscribed)
            {
                SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.OnChanged -= OnSpellCheckerActiveChanged;
            }
        }

        /// <summary>
        /// GUI.changed is cleared first so any change seen afterwards comes from this text field
        /// alone; the earlier value is ORed back in after the call.
        /// </summary>
        protected virtual void UnityEventDispatcher(Event current)
        {
            var wasGuiChanged = GUI.changed;
            GUI.changed = false;
            var originalAlignment = style.alignment;
            // When focused, clipped and multiline, the vertical alignment is forced to the top
            // while the horizontal part is kept; it is restored after the call.
            if (Focused && IsClipped && multiline)
            {
                switch (originalAlignment)
                {
                    case TextAnchor.UpperLeft:
                    case TextAnchor.MiddleLeft:
                    case TextAnchor.LowerLeft:
                        style.alignment = TextAnchor.UpperLeft;
                        break;
                    case TextAnchor.UpperCenter:
                    case TextAnchor.MiddleCenter:
                    case TextAnchor.LowerCenter:
                        style.alignment = TextAnchor.UpperCenter;
                        break;
                    case TextAnchor.UpperRight:
                    case TextAnchor.MiddleRight:
                    case TextAnchor.LowerRight:
                        style.alignment = TextAnchor.UpperRight;
                        break;
                }
            }

            // Skin settings and keyboardControl are global, so they are set only around the text
            // field call: the caret takes the label colour, and keyboard input goes to this Id
            // only when focused and active.
            var originalCursorColor = GUI.skin.settings.cursorColor;
            var originalSelectionColor = GUI.skin.settings.selectionColor;
            var previousKeyboardControl = GUIUtility.keyboardControl;
            GUI.skin.settings.cursorColor = labelColor;
            GUI.skin.settings.selectionColor = selectionColor;
            GUIUtility.keyboardControl = Focused && Active ? Id : 0;
            var visibleText = VisibleText;
            // The placeholder is drawn under the text field on Repaint only.
            if (current.type == EventType.Repaint && !Focused && string.IsNullOrEmpty(visibleText) &&
                !string.IsNullOrEmpty(EmptyText))
            {
                style.Draw(rect, EmptyText, false, false, false, false);
            }

            // Spell highlighting and caret correction are never used on Android or iPhone.
            var isTablet = Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;
            var highlightIncorrectedWordsFunc = IsSpellCheckerEnabled && !isTablet ? HighlightIncorrectWords : (Func<string, int, string>) null;
            var cursorCorrectorFunc = IsSpellCheckerEnabled && !isTablet ? CursorCorrector : (Func<int, int>) null;
            var newText = Visualizer.TextField(current, rect, Id, visibleText, multiline, maxLength, style, highlightIncorrectedWordsFunc, cursorCorrectorFunc);
            GUIUtility.keyboardControl = previousKeyboardControl;
            GUI.skin.settings.cursorColor = originalCursorColor;
            GUI.skin.settings.selectionColor = originalSelectionColor;
            style.alignment = originalAlignment;
            var isTextChangedByDispatcher = GUI.changed;
            GUI.changed |= wasGuiChanged;

            // Edits are stored only for an editable, active, focused control, and through Value so
            // the veto and callbacks apply; an open suggestion menu is then closed.
            if (!readOnly && Active && Focused && isTextChangedByDispatcher)
            {
                Value = newText;
                if (IsContextMenuVisible)
                {
                    SpellChecker.Instance.HideContexMenu();
                }
            }
        }

        /// <summary>
        /// Only mouse presses and key presses are handled here; other queued event types do
        /// nothing.
        /// </summary>
        public override void ProcessEvent(EventWrapper e)
        {
            switch (e.Type)
            {
                case EventType.MouseDown:
                    ProcessClick(e);
                    break;
                case EventType.KeyDown:
                    ProcessKeyDown(e);
                    break;
            }                
        }

        /// <summary>
        /// Returns false when inactive or unfocused. After dispatch, an event the text field
        /// consumed returns true without any key callback.
        /// </summary>
        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            if (!Active)
            {
                return false;
            }

            if (!Focused)
            {
                return false;
            }

            UnityEventDispatcher(currentEvent.Raw);

            if (currentEvent.Type == EventType.Used || currentEvent.Type == EventType.Ignore)
            {
                return true;
            }

            if (currentEvent.KeyCode == KeyCode.Tab && tabKeyPressedCallback != null)            
            {
                tabKeyPressedCallback();
                currentEvent.Raw.Use();
            }
            else
            {
                keyPressedCallback?.Invoke(currentEvent);
            }

            return true;
        }
        /// <summary>
        /// Order matters: a left click on an http link, then on a file link, is handled alone;
        /// otherwise the control focuses unless Shift or Control is held, the click reaches the
        /// text field, and a plain right click opens the spell menu.
        /// </summary>
        protected override bool ProcessClick(EventWrapper currentEvent)
        {
            if (!Active || ignoreMouseOver)
            {
                return false;
            }

            var mousePosition = currentEvent.Position;
            if (!rect.Contains(mousePosition))
            {
                return false;
            }

            var isLeftButton = currentEvent.Raw.button == 0;
            var isRightButton = currentEvent.Raw.button == 1;

            if (isLeftButton && CheckHyperlinkClick(mousePosition))
            {
                return true;
            }
            if (isLeftButton && CheckFileLinkClick(mousePosition))
            {
                return true;
            }

            if (!currentEvent.Modifiers.HasInt(EventModifiers.Shift) && !currentEvent.Modifiers.HasInt(EventModifiers.Control) && !Focused)
            {
                focus();
            }
            UnityEventDispatcher(currentEvent.Raw);
            if (isRightButton && !currentEvent.Modifiers.HasInt(EventModifiers.Shift) && !currentEvent.Modifiers.HasInt(EventModifiers.Control))
            {
                ShowContextMenu(mousePosition);
            }
            return true;
        }

        /// <summary>
        /// Finds the word under the mouse, selects it and opens the suggestion menu near it; the
        /// callback either applies the chosen word or restores the caret.
        /// </summary>
        private void ShowContextMenu(Vector2 mousePosition)
        {
            if (!IsSpellCheckerEnabled)
            {
                return;
            }

            temporaryContent.text = Value;
            var textEditor = Editor;
            // The horizontal scroll is added to the rect width and to the mouse x so the index is
            // taken on the unscrolled layout; example: scroll 40, click at x 10 is measured at 50.
            var scrollX = textEditor.scrollOffset.x;
            var shiftedRect = rect;
            shiftedRect.width += scrollX;
            mousePosition.x += scrollX;
            var cursorPosition = style.GetCursorStringIndex(shiftedRect, temporaryContent, mousePosition);
            var match = GetWord(Value, cursorPosition);
            if (match == null || !match.Success)
            {
                return;
            }

            var carretPositionBackup = textEditor.cursorIndex;
            textEditor.selectIndex = match.Index;
            textEditor.cursorIndex = match.Index + match.Length;
            var selectionColorBackup = GUI.skin.settings.selectionColor;
            var word = match.Value;
            Action<string> onWordSelected = newWord =>
            {
                if (newWord != null)
                {
                    buffer.Clear();
                    buffer.Append(Value);
                    // Replaces within the matched span only; example: word at index 4, new word of
                    // length 5 puts the caret at 9.
                    buffer.Replace(word, newWord, match.Index, word.Length);     
                    Value = buffer.ToString();
                    ResetRenderingCache();
                    focus();
                    textEditor.selectIndex = textEditor.cursorIndex = match.Index + newWord.Length;
                }
                else if (temporaryContent.text == Value)
                {
                    textEditor.selectIndex = textEditor.cursorIndex = carretPositionBackup;
                }
                selectionColor = selectionColorBackup;
            };
            var positionInScreenSpace = UnityHelpersShared.Ui3MousePosition;
            // Converts the local word position to screen space; the menu then drops half a line
            // below the word's top.
            var bias = positionInScreenSpace - mousePosition;
            var wordCursorPosition = style.GetCursorPixelPosition(rect, temporaryContent, match.Index);
            var rectPosition = bias + wordCursorPosition;
            var lineHeight = style.lineHeight;
            rectPosition.y += lineHeight * 0.5f;
            selectionColor = SpellChecker.Instance.ShowContextMenu(rectPosition, lineHeight, word, onWordSelected);
        }

        private bool IsContextMenuVisible => SuggesionContextMenu.Controller.Instance.IsViewVisible;

        /// <summary>
        /// Does nothing while invisible. A press outside the rect unfocuses unless the suggestion
        /// menu is open; inside presses and focused key presses are queued for ProcessEvent.
        /// </summary>
        protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
        {
            if (!Visible)
            {
                return;
            }
            switch (eventTypeForControl)
            {

                case EventType.MouseDown:
                {
                    var mouseOver = rect.Contains(currentEvent.mousePosition);
                    if (!IsContextMenuVisible && Focused && !mouseOver)
                    {
                        unFocus();
                    }
                    if (Active && !ignoreMouseOver)
                    {
                        if (!mouseOver)
                        {
                            FireOnExternalClick();
                        }

                        else
                        {
                            LayoutManager.Instance.QueueEvent(this, new EventWrapper(currentEvent));
                        }
                    }
                    break;
                }
                case EventType.KeyDown:
                {
                    if (Active && Focused)
                    {
                        LayoutManager.Instance.QueueEvent(this, new EventWrapper(currentEvent));
                    }
                    break;
                }
                case EventType.Repaint:
                {
                    TextFieldBehaviour(currentEvent);
                    break;
                }
                // A mouse press that arrives as Ignore is still treated, via rawType, as an
                // outside click when it misses the rect.
                case EventType.Ignore:
                {
                    if (!Active || ignoreMouseOver)
                    {
                        return;
                    }

                    var isNotMouseOver = !rect.Contains(currentEvent.mousePosition);
                    if (currentEvent.rawType == EventType.MouseDown && isNotMouseOver)
                    {
                        if (Focused)
                        {
                            unFocus();
                        }

                        FireOnExternalClick();
                    }

                    break;
                }
                default:
                {
                    TextFieldBehaviour(currentEvent);
                    break;
                }
            }
        }

        public void SetAnchor(iGUIElement anchor, bool centerOnElement)
        {
        }

        public void CorrectLayout()
        {
        }

        private bool CheckHyperlinkClick(Vector2 mousePosition)
        {
            if (Focused && !readOnly || string.IsNullOrEmpty(Value) || !Hyperlinks)
            {
                return false;
            }

            temporaryContent.text = Value;
            var cursorStringIndex = style.GetCursorStringIndex(rect, temporaryContent, mousePosition);

            if (cursorStringIndex < 0 || cursorStringIndex >= Value.Length)
            {
                return false;
            }

            var hyperlink = GetHyperlink(Value, cursorStringIndex);
            if (string.IsNullOrEmpty(hyperlink))
            {
                return false;
            }

            UnityHelpersShared.OpenURL(hyperlink);
            return true;
        }

        /// <summary>
        /// If the preview throws, the error is logged and false is returned, so the click goes on
        /// to focusing the control.
        /// </summary>
        private bool CheckFileLinkClick(Vector2 mousePosition)
        {
            if (Focused && !readOnly || string.IsNullOrEmpty(Value) || !Hyperlinks)
            {
                return false;
            }

            temporaryContent.text = Value;
            var cursorStringIndex = style.GetCursorStringIndex(rect, temporaryContent, mousePosition);

            if (cursorStringIndex < 0 || cursorStringIndex >= Value.Length)
            {
                return false;
            }

            var filelink = GetFilelink(Value, cursorStringIndex);
            if (string.IsNullOrEmpty(filelink))
            {
                return false;
            }

            try
            {
                DocumentHelperShared.Preview(filelink, null);
            }
            catch (Exception e)
            {
                Debug.Log("Error while opening file: " + filelink + " " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// An index equal to the length passes the guard but no match contains it, so null results;
        /// example: "ab cd" at index 3 returns "cd".
        /// </summary>
        private static Match GetWord(string input, int index)
        {
            if (string.IsNullOrEmpty(input) || index < 0 || index > input.Length)
                return null;
            foreach (Match match in SpellChecker.WordsRegex.Matches(input))
            {
                if (match.Success)
                {
                    var delta = index - match.Index;
                    if (delta >= 0 && delta < match.Length)
                    {
                        return match;
                    }
                }

            }
            return null;
        }

        private static string GetFilelink(string input, int index)
        {
            if (string.IsNullOrEmpty(input) || index < 0 || index > input.Length)
            {
                return string.Empty;
            }

            // Process Double Quotes around URLs with paths with spaces
            foreach (Match match in fileInDoubleQuatesRegex.Matches(input))
            {
                if (!match.Success)
                {
                    continue;
                }

                var delta = index - match.Index;
                if (delta >= 0 && delta < match.Length)
                {
                    var word = match.Value;
                    Debug.Log($"clicked file: {word}\n  index: {index}");
                    return word;
                }
            }

            foreach (Match match in fileRegex.Matches(input))
            {
                if (!match.Success)
                {
                    continue;
                }

                var delta = index - match.Index;
                if (delta >= 0 && delta < match.Length)
                {
                    var word = match.Value;
                    DebugConsole.Log("cliked file: {0}, index: {1}", word, index);
                    return word;
                }
            }

            return string.Empty;
        }

        private static string GetHyperlink(string input, int index)
        {
            if (string.IsNullOrEmpty(input) || index < 0 || index > input.Length)
            {
                return string.Empty;
            }

            foreach (Match match in urlRegex.Matches(input))
            {
                if (match.Success)
                {
                    var delta = index - match.Index;
                    if (delta >= 0 && delta < match.Length)
                    {
                        return AddHttpToHyperlinks(match.Value);
                    }
                }
            }

            return string.Empty;
        }

        private static string AddHttpToHyperlinks(string input)
        {
            return string.IsNullOrEmpty(input) ? input : urlRegex.Replace(input, AddHttpMatchDelegate);
        }

        /// <summary>
        /// Quoted file links are coloured first; the look-behind in hyperLinkRegex then skips links
        /// preceded by an open color tag, so they are not wrapped twice.
        /// </summary>
        private static string ConvertURLsToHyperlinks(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            if (fileInDoubleQuatesRegex.IsMatch(input))
            {
                input = fileInDoubleQuatesRegex.Replace(input, ConvertUrlsMatchDelegate);
            }

            return hyperLinkRegex.Replace(input, ConvertUrlsMatchDelegate);
        }

        private static string AddHttpMatchDelegate(Match m)
        {
            return m.Value.StartsWith("www.") ? $"{"http://"}{m.Value}" : m.Value;
        }

        private static string ConvertUrlsMatchDelegate(Match m)
        {
            return $"<color=blue>{m.Value}</color>";
        }

        /// <summary>
        /// Chooses in focus between selecting all text and moving the caret to the end.
        /// </summary>
        [SerializeField] private bool selectAllWhenFocused;
        /// <summary>
        /// Turns on link colouring in the unfocused text and opening links on click.
        /// </summary>
        [SerializeField] private bool Hyperlinks;
    }
}
