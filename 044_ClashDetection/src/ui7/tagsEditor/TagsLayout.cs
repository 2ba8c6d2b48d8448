/*
 * Lays tags out as wrapped rows inside a content rect, and while focused adds an input field after
 * the last tag. Tags are mapped by value to presenters. Each presenter sits in a Line, which keeps
 * its y offset and remaining width and places items left to right. Adding or removing items first
 * takes the input field out, then appends items or relays lines from a given index, then puts the
 * field back and recomputes the height. When collapsed, only the first maxLinesWhileCollapsed
 * lines are shown and counted in the height; focus forces the expanded view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.tagsEditor
{
    public class TagsLayout : MonoBehaviour
    {
        /// <summary>
        /// Smallest width the input field asks for, so an empty field still takes room on a line.
        /// </summary>
        private const int INPUTFIELD_MINWIDTH = 20;

        [SerializeField] private float lineHeight = 20;
        [SerializeField] private float lineSpacing = 4;
        [SerializeField] private float elementsSpacing = 4;

        [Header("Expand config")]
        [SerializeField] private int maxLinesWhileCollapsed = 3;

        [SerializeField] private RectTransform container;
        [SerializeField] private RectTransform content;
        [SerializeField] private GameObject stroke;
        [SerializeField] private LayoutElement layoutElement;
        [SerializeField] private TagElement tagPrefab;
        [SerializeField] private TagInputField inputField;

        /// <summary>
        /// Focus drives the stroke, the input field and forced expansion, through the handler set
        /// in Initialize.
        /// </summary>
        private EventedProperty<bool> isFocused = new EventedProperty<bool>();
        private EventedProperty<bool> isExpandable = new EventedProperty<bool>();

        private List<Line> lines = new List<Line>();
        private Dictionary<string, TagPresenter> valueToPresenterMap = new Dictionary<string, TagPresenter>();
        /// <summary>
        /// isExpanded holds the requested state and overrideExpand is set while focused; IsExpanded
        /// is true if either is.
        /// </summary>
        private bool isExpanded;
        private bool overrideExpand;
        private float maxCollapsedHeight;
        /// <summary>
        /// Last seen content width. When it changes, Update relays every line.
        /// </summary>
        private float lastContentWidth;
        private bool canEdit;
        private InputFieldPresenter inputFieldPresenter;

        public RectTransform Container => container;

        public event Action<string> OnTagRemoveClicked;
        public event Action OnEnteredValueChanged;
        public event Action UnfocusRequest;
        public event Action<TouchScreenKeyboard.Status> OnTouchScreenKeyboardClosed;

        public string EnteredTag
        {
            get
            {
                // While the field object is inactive, callers get null rather than its text.
                if (inputField.gameObject.activeSelf)
                {
                    return inputField.Value;
                }

                return null;
            }
        }

        public IGetEventedProperty<bool> IsExpandable => isExpandable;

        public bool IsExpanded
        {
            get => overrideExpand || isExpanded;
            private set => isExpanded = value;
        }

        public void Initialize()
        {
            // Height of the collapsed rows with the gaps between them: with the defaults, 3 × 20 +
            // 2 × 4 = 68.
            maxCollapsedHeight = maxLinesWhileCollapsed * lineHeight + (maxLinesWhileCollapsed - 1) * lineSpacing;

            inputField.OnValueChanged += InputFieldValueChanged;
            
            // On focus the field is shown, the layout is forced open and the field is appended
            // after the last tag. On unfocus the field is hidden and taken out of its line.
            isFocused.SetHandlerAndCall(value =>
            {
                stroke.SetActive(value);
                inputField.gameObject.SetActive(value);
                inputField.SetIsFocused(value);

                overrideExpand = value;

                if (value)
                {
                    AddInputField();
                }
                else
                {
                    RemoveInputField();
                }
            });
            
            inputField.UnfocusRequest += () => UnfocusRequest?.Invoke();
            inputField.RemovePrevTagRequest += RemoveLastTag;
            inputField.OnTouchScreenKeyboardClosed += (status) => OnTouchScreenKeyboardClosed?.Invoke(status);
            // The add and remove helpers below place this presenter into lines like any other
            // item.
            inputFieldPresenter = new InputFieldPresenter(inputField);
        }

        private void Update()
        {
            // Lines keep the width they were built with, so a resize needs a full relay. The
            // stored width starts at 0, so the first frame with a non-zero width triggers one.
            if (!Mathf.Approximately(content.rect.width, lastContentWidth))
            {
                lastContentWidth = content.rect.width;
                RebuildLines();
            }
        }

        public void SetCanEdit(bool value)
        {
            if (canEdit == value)
            {
                return;
            }

            canEdit = value;

            // Edit mode toggles each tag's delete button, which changes its preferred width (right
            // offset 28 instead of 8), so the lines are rebuilt afterwards.
            foreach (var item in valueToPresenterMap)
            {
                item.Value.SetCanEdit(value);
            }

            if (!value)
            {
                // Leaving edit mode asks the owner to drop focus; the layout does not unfocus
                // itself here.
                UnfocusRequest?.Invoke();
            }

            RebuildLines();
        }

        public void SetIsFocused(bool value)
        {
            isFocused.Value = value;
            // Runs after the focus handler, so the height reflects the forced expansion or its
            // end.
            RefreshContentHeight();
        }

        public void FocusInputField()
        {
            inputField.SetIsFocused(true);
        }

        public void FocusAndSelectInputField()
        {
            inputField.SetIsFocused(true);
            inputField.RefreshInputFieldIsSelectedState();
        }
        
        public void Add(string tag)
        {
            // The field is taken out first, so the new tag lands after the existing tags and the
            // field is added back at the end.
            RemoveInputField();
            
            var tagPresenter = BuildPresenter(tag);
            // A tag already in the map is overwritten with the new presenter, while the earlier
            // presenter stays in its line.
            valueToPresenterMap[tag] = tagPresenter;
            AddPresenter(tagPresenter);
            
            AddInputField();
        }

        public void AddRange(IEnumerable<string> tags)
        {
            RemoveInputField();

            foreach (var tag in tags)
            {
                var tagPresenter = BuildPresenter(tag);
                valueToPresenterMap[tag] = tagPresenter;
                AddPresenter(tagPresenter);
            }

            AddInputField();
        }

        public void Remove(string tag)
        {
            if (!valueToPresenterMap.TryGetValue(tag, out var presenter))
            {
                return;
            }
            
            // Finds the line by matching the presenter's stored y with each line's Y. With height
            // 20 and spacing 4, lines sit at 0, 24 and 48.
            int lineIndex = lines.IndexOf(l => Mathf.Approximately(l.Y, presenter.Position.y));
            
            if (lineIndex == -1)
            {
                Debug.LogError($"Can't find {tag} presenter");
                return;
            }
            
            lines[lineIndex].Remove(presenter);
            presenter.SetIsActive(false);
            valueToPresenterMap.Remove(tag);
            
            // Passing lineIndex - 1 makes the relay start at lineIndex. The edited line and every
            // line after it are rebuilt, and earlier lines stay as they are.
            RebuildLines(lineIndex - 1);
        }
        
        public void Clear()
        {
            // Deactivating the lines releases tag views to the pool and hides the input field
            // before the lists are emptied.
            foreach (var line in lines)
            {
                line.SetIsActive(false);
            }
            
            lines.Clear();
            valueToPresenterMap.Clear();
            
            RefreshContentHeight();
        }

        public void SetIsInputFieldEnabled(bool value)
        {
            inputField.gameObject.SetActive(value);
        }

        public void ClearInputField()
        {
            inputField.Clear();
        }

        public void SetIsExpanded(bool value)
        {
            // Compares with the effective value. While focus forces expansion, expanding does
            // nothing and collapsing only stores the choice for when focus ends.
            if (IsExpanded == value)
            {
                return;
            }

            IsExpanded = value;
            RefreshContentHeight();
        }

        private void RemoveLastTag()
        {
            if (valueToPresenterMap.Count == 0)
            {
                return;
            }

            RemoveInputField();

            // With the input field removed, the last item of the last line is the last tag.
            var line = lines.Last();
            ILayoutItem presenter = line.Items.Last();
            
            presenter.SetIsActive(false);
            line.Remove(presenter);
            valueToPresenterMap.Remove(presenter.Value);
            // Raised so the owner can drop the tag from its own data; a delete button click raises
            // the same event.
            OnTagRemoveClicked?.Invoke(presenter.Value);

            // The start index is one past the last line, so no line is relaid. The call only drops
            // the last line if it is now empty, adds the field back and refreshes the height.
            RebuildLines(lines.Count - 1);
        }

        private TagPresenter BuildPresenter(string tag)
        {
            // New presenters take the current edit flag, which decides their delete button and
            // their width.
            var presenter = new TagPresenter(tag, tagPrefab, content, canEdit);
            presenter.OnRemoveClicked += () => OnTagRemoveClicked?.Invoke(tag);
            return presenter;
        }

        private void AddPresenter(ILayoutItem item)
        {
            GetLineForPresenter(item).Add(item);
        }
        
        private Line GetLineForPresenter(ILayoutItem item)
        {
            Line line = null;

            // Only the last line is tested. If it lacks room, a new line is made and the item goes
            // there even when it is wider than a whole line; Line.Add then clamps its width.
            if (lines.Count == 0 || !lines[lines.Count - 1].CanAdd(item))
            {
                line = BuildLine();
                AddLine(line);
            }
            else
            {
                line = lines[lines.Count - 1];
            }

            return line;
        }

        private Line BuildLine()
        {
            var y = 0f;

            if (lines.Count > 0)
            {
                var prevLine = lines[lines.Count - 1];
                // Each line starts one spacing below the previous one: with height 20 and spacing
                // 4, the third line gets y = 24 + 20 + 4 = 48.
                y += prevLine.Y + prevLine.Height + lineSpacing;
            }

            return new Line(content.rect.width, y, lineHeight, elementsSpacing);
        }

        private void AddLine(Line line)
        {
            lines.Add(line);
            
            if (IsExpanded)
            {
                line.SetIsActive(true);
            }
            else
            {
                // When collapsed, only lines with an index below maxLinesWhileCollapsed are shown:
                // with 3, the fourth line (index 3) is hidden.
                line.SetIsActive(lines.Count - 1 < maxLinesWhileCollapsed);
            }

            RefreshContentHeight();
        }

        private void AddInputField()
        {
            if (!isFocused.Value)
            {
                return;
            }

            var line = GetLineForPresenter(inputFieldPresenter);

            // The line cannot resize the field, so it is sized here to fill whatever is left of
            // its line.
            inputFieldPresenter.SetWidth(line.RemainWidth);
            line.Add(inputFieldPresenter);
        }

        private void RemoveInputField()
        {
            if (lines.Count == 0)
            {
                return;
            }
           
            // Only the last line is searched, since every path that adds the field puts it on the
            // last line.
            lines[lines.Count-1].Remove(inputFieldPresenter);

            // An emptied last line is dropped, so no blank row counts toward the height.
            if (lines[lines.Count - 1].Items.Count == 0)
            {
                lines.RemoveAt(lines.Count - 1);
                RefreshContentHeight();
            }
        }

        private void InputFieldValueChanged()
        {
            if (!isFocused.Value)
            {
                return;
            }

            var line = lines.Last();
            var width = line.GetContentWidth();

            // When the last line holds a single item and the line above has room for the field's
            // preferred width, the field moves up and the empty last line is removed.
            if (line.Items.Count == 1 && lines.Count > 1)
            {
                if (lines[lines.Count - 2].CanAdd(inputFieldPresenter))
                {
                    var prevLine = lines[lines.Count - 2];
                    inputFieldPresenter.SetWidth(prevLine.RemainWidth);
                    prevLine.Add(inputFieldPresenter);

                    lines.RemoveAt(lines.Count - 1);

                    RefreshContentHeight();
                }
            }
            else if (width > line.Width && line.Items.Count > 1)
            {
                line.Remove(inputFieldPresenter);
                AddInputField();
            }

            OnEnteredValueChanged?.Invoke();
        }

        private void RebuildLines(int startIndex = -1)
        {
            // The field comes out first, so it isn't carried along with the relaid items.
            RemoveInputField();
            
            List<ILayoutItem> itemsToMove = new List<ILayoutItem>();

            // The decrement and increment cancel, so i stays at startIndex + 1. Each RemoveAt
            // shifts the next line into that slot until only earlier lines remain; the default -1
            // relays everything.
            for (int i = startIndex + 1; i < lines.Count; i--, i++)
            {
                itemsToMove.AddRange(lines[i].Items);
                lines.RemoveAt(i);
            }

            // Items are added back in their old order, packed from the last kept line, which is
            // filled further if it has room.
            foreach (var item in itemsToMove)
            {
                AddPresenter(item);
            }
            
            AddInputField();

            RefreshContentHeight();
        }

        private void RefreshContentHeight()
        {
            var height = 0f;
            // The collapsed height counts at most maxLinesWhileCollapsed lines: with 5 lines of 20
            // and spacing 4, collapsed gives 20 + 4 + 20 + 4 + 20 = 68 and expanded gives 116.
            var linesCount = IsExpanded ? lines.Count : maxLinesWhileCollapsed;
            
            for (int i = 0; i < lines.Count; i++)
            {
                if (i >= linesCount)
                {
                    break;
                }
                
                if (i != 0)
                {
                    height += lineSpacing;
                }
                
                height += lines[i].Height;
            }

            isExpandable.Value = lines.Count > maxLinesWhileCollapsed;
            // Written to minHeight, so the parent layout sizes to the lines counted above.
            layoutElement.minHeight = height;

            RefreshItemsVisibility();
        }

        private void RefreshItemsVisibility()
        {
            if (IsExpanded)
            {
                foreach (var line in lines)
                {
                    line.SetIsActive(true);
                }
            }
            else
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    lines[i].SetIsActive(i < maxLinesWhileCollapsed);
                }
            }
        }

        /// <summary>
        /// Common contract for everything a Line can place: tag presenters and the input field
        /// presenter.
        /// </summary>
        public interface ILayoutItem
        {
            string Value { get; }
            bool CanChangeWidthByLayout { get; }
            float GetPreferredWidth();
            void SetWidth(float width);
            void SetPosition(float x, float y);
            void SetIsActive(bool value);
        }

        private class InputFieldPresenter : ILayoutItem
        {
            private readonly TagInputField view;

            public string Value => string.Empty;

            public bool CanChangeWidthByLayout => false;

            public InputFieldPresenter(TagInputField view)
            {
                this.view = view;
            }

            public void SetWidth(float width)
            {
                view.SetWidth(width);
            }

            /// <summary>
            /// The field's text width, but at least the minimum, so the field grows as text is
            /// typed.
            /// </summary>
            public float GetPreferredWidth()
            {
                const float minWidth = INPUTFIELD_MINWIDTH;
                float textWidth = HelperV5.CalculateCaptionWidth(view.TextComponent, view.Value);
                
                return Mathf.Max(minWidth, textWidth);
            }

            public void SetPosition(float x, float y)
            {
                view.SetPosition(x, y);
            }

            public void SetIsActive(bool value)
            {
                view.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// One row of items, each placed where the previous one ended plus the spacing.
        /// </summary>
        private class Line
        {
            /// <summary>
            /// Applied to each item added later, so items that join a hidden line stay hidden.
            /// </summary>
            private bool isActive;
            private readonly float elementSpacing;
            public float Y { get; private set; }
            public float Height { get; private set; }
            public float RemainWidth { get; private set; }
            public float Width { get; private set; }
            public List<ILayoutItem> Items = new List<ILayoutItem>();

            public Line(float width, float y, float height, float elementSpacing)
            {
                Width = width;
                RemainWidth = width;
                Y = y;
                Height = height;
                this.elementSpacing = elementSpacing;
            }

            public bool CanAdd(ILayoutItem item)
            {
                // Compares the remaining width with the item's preferred width; the spacing after
                // the item is not included.
                return RemainWidth >= item.GetPreferredWidth();
            }

            public void Add(ILayoutItem item)
            {
                Items.Add(item);

                float x = Width - RemainWidth;
                item.SetPosition(x, Y);

                // An item wider than the remaining space is cut down to it, but only items that
                // allow layout resizing receive the new width.
                float width = Mathf.Min(item.GetPreferredWidth(), RemainWidth);
                
                if (item.CanChangeWidthByLayout)
                {
                    item.SetWidth(width);
                }

                item.SetIsActive(isActive);

                RemainWidth -= width + elementSpacing;
            }

            public void Remove(ILayoutItem item)
            {
                Items.Remove(item);
                // The remaining items are placed again from x = 0, and the remaining width is
                // recomputed.
                RefreshLayout();
            }

            /// <summary>
            /// Sum of the preferred widths plus the gaps between items. It is used to detect when
            /// typed text overflows the line.
            /// </summary>
            public float GetContentWidth()
            {
                float width = 0;

                for (int i = 0; i < Items.Count; i++)
                {
                    if (i != 0)
                    {
                        width += elementSpacing;
                    }

                    width += Items[i].GetPreferredWidth();
                }

                return width;
            }

            public void SetIsActive(bool value)
            {
                isActive = value;
                
                foreach (var item in Items)
                {
                    item.SetIsActive(value);
                }
            }

            private void RefreshLayout()
            {
                float currentX = 0;

                foreach (var item in Items)
                {
                    item.SetPosition(currentX, Y);
                    // Advances by the preferred width, not by any clamped width given in Add.
                    currentX += item.GetPreferredWidth() + elementSpacing;
                }

                RemainWidth = Width - currentX;
            }
        }

        /// <summary>
        /// Wraps a tag value and takes its view from the pool only while active. Position, width
        /// and edit flag are kept so a newly spawned view can be set up from them.
        /// </summary>
        private class TagPresenter : ILayoutItem
        {
            private const int LEFT_OFFSET = 8;
            private const int RIGHT_OFFSET_WITH_DELETE = 28;
            private const int RIGHT_OFFSET_NO_DELETE = 8;
            
            private TagElement prefab;
            private Transform parent;
            private float width;
            private TagElement view;
            private string value;
            private bool canDelete;
            private bool isActive;

            public string Value => value;
            public bool CanChangeWidthByLayout => true;
            public Vector2 Position { get; private set; }
            public event Action OnRemoveClicked;

            public TagPresenter(string value, TagElement prefab, Transform parent, bool canDelete)
            {
                this.value = value;
                this.prefab = prefab;
                this.parent = parent;
                this.canDelete = canDelete;
            }

            public void SetCanEdit(bool value)
            {
                canDelete = value;
                RefreshView();
            }

            public float GetPreferredWidth()
            {
                // Example: text 40 wide gives 8 + 40 + 28 = 76 with a delete button and 8 + 40 + 8
                // = 56 without.
                float textWidth = HelperV5.CalculateCaptionWidth(prefab.TextComponent, value);
                float rightOffset = GetRightOffset();

                return LEFT_OFFSET + textWidth + rightOffset;
            }

            public void SetWidth(float width)
            {
                this.width = width;
                // There is no view while the presenter is inactive; the width is kept and applied
                // when a view is spawned.
                view?.SetWidth(width);
            }

            public void SetPosition(float x, float y)
            {
                // Stored because Remove finds a tag's line by this y value.
                Position = new Vector2(x, y);
                RefreshView();
            }

            public void SetIsActive(bool value)
            {
                // The guard keeps a view from being spawned twice or released when none exists.
                if (isActive == value)
                {
                    return;
                }

                isActive = value;

                if (value)
                {
                    // Refresh and subscription happen only after spawning. On release the handler
                    // is removed first, so the pooled view stops forwarding clicks.
                    view = ElementsPool.Spawn(prefab, parent);
                    RefreshView();
                    Subscribe();
                }
                else
                {
                    Unsubscribe();
                    
                    ElementsPool.Release(view, false);
                    view = null;
                }
            }

            private void RefreshView()
            {
                if (view == null)
                {
                    return;
                }
                
                view.Refresh(value);
                view.CanEdit = canDelete;
                view.SetLeftOffset(LEFT_OFFSET);
                view.SetRightCaptionOffset(GetRightOffset());
                view.SetPosition(Position.x, Position.y);
                view.SetWidth(width);
            }

            private void Subscribe()
            {
                if (view != null)
                {
                    view.OnRemoveClicked += RemoveClicked;
                }
            }

            private void Unsubscribe()
            {
                if (view != null)
                {
                    view.OnRemoveClicked -= RemoveClicked;
                }
            }

            private void RemoveClicked()
            {
                OnRemoveClicked?.Invoke();
            }

            private float GetRightOffset()
            {
                return canDelete ? RIGHT_OFFSET_WITH_DELETE : RIGHT_OFFSET_NO_DELETE;
            }
        }
    }
}
