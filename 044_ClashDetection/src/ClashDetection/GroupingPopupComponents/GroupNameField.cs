/*
 * Wraps an InputField for the group name. It tracks whether the text holds anything besides brace
 * bricks and spaces. While active, it caches the caret position on every frame the field is
 * focused, so text can be inserted there later. Silent setters change the text without updating
 * HasCustomValue. SetValue and InsertTextInCursorPos go through the text property, which raises
 * the change event and recomputes the flag.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupNameField : MonoBehaviour
    {
        /// <summary>
        /// -1 means no caret is cached, and insertion then appends at the end.
        /// </summary>
        private int lastCaretPosition = -1;
        private float caretPositionGotAt;
        private bool isActive = false;
        
        [SerializeField] private InputField field;

        public bool Interactable
        {
            get => this.field.interactable;
            set => this.field.interactable = value;
        }
        
        public string Value => this.field.text;
        public bool HasCustomValue { get; private set; }

        private void Awake()
        {
            field.onValueChanged.AddListener(OnFieldChangedValueHandler);
        }

        private void Update()
        {
            if (!isActive)
                return;
            
            //Cache caret position while UI focused
            if (field.isFocused)
            {
                lastCaretPosition = field.caretPosition;
                caretPositionGotAt = Time.realtimeSinceStartup;
            }
        }

        public void AddText(string value)
        {
            string text = Value + value;
            SetValueSilently(text);
        }

        public void Replace(string from, string to)
        {
            string text = Value;
            text = text.Replace(from, to);
            SetValueSilently(text);
        }

        public void Clear()
        {
            field.text = string.Empty;
            HasCustomValue = false;
            // Resetting the cache makes the next insertion go to the end of the text.
            lastCaretPosition = -1;
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
        }

        public void SetValueSilently(string value)
        {
            value = value.Trim();
            field.SetTextWithoutNotify(value);
        }

        public void SetValue(string value)
        {
            field.text = value;
        }

        public void InsertTextInCursorPos(string str)
        {
            if (lastCaretPosition == -1)
            {
                lastCaretPosition = Value.Length;
            }
            // Clamping covers text that has shrunk since the caret was cached. With Value "AB" and
            // no cache, the position is 2: inserting "{X}" gives "AB{X}" and moves the cache to 5,
            // so consecutive inserts follow one another.
            lastCaretPosition = Mathf.Clamp(lastCaretPosition, 0, Value.Length);
            string text = Value;
            text = text.Insert(lastCaretPosition, str);
            field.text = text;
            lastCaretPosition += str.Length;
        }

        private void OnFieldChangedValueHandler(string value)
        {
            HasCustomValue = IsInputStringCustom();
        }

        /// <summary>
        /// Deletes every shortest {...} span and every space. "{Level} {Zone}" leaves nothing and
        /// is not custom, while "{Level} A" leaves "A" and is custom.
        /// </summary>
        private bool IsInputStringCustom()
        {
            string bricksPattern = @"(\{(.*?)\})|( )";
            string withoutBricks = Regex.Replace(field.text, bricksPattern, "");
            return withoutBricks.Length > 0;
        }
    }
}
