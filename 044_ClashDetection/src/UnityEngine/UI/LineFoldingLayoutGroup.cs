/*
 * Lays out children left to right and starts a new row when the next child's preferred width plus
 * spacing no longer fits in the current row's free space. The horizontal input pass rebuilds the
 * row list and reports the widest row's min, preferred and flexible widths. The vertical input
 * pass sums the row heights, taking each row's height from its tallest item. The set passes then
 * place items using those rows, so they depend on the layout system calling the horizontal input
 * pass first. Assigning a different RowCount raises OnRawCountWasChanged.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    [AddComponentMenu("Layout/LineFolding Layout Group", 160)]
    [ExecuteInEditMode]
    public sealed class LineFoldingLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// Per-row accumulator: x components of the sizes are summed over the row's items by the
        /// horizontal pass, and y components take the largest item value in the vertical pass.
        /// </summary>
        private class Row
        {
            public Vector2 MinSize;
            public Vector2 PreferredSize;
            public Vector2 FlexibleSize;

            public float Spacing { get; private set; }
            public RectOffset Padding { get; private set; }
            public Vector2 Size => _size;

            public float Width
            {
                get { return _size.x; }
                // Moves FreeSpace by the old width minus the new width, clamped to the range 0 to
                // the new width. For example, with an old width of 100, a new width of 80 and
                // FreeSpace 30, FreeSpace becomes 50.
                set
                {
                    var freeSpaceDiff = _size.x - value;
                    _size.x = value;
                    FreeSpace = Mathf.Clamp(FreeSpace + freeSpaceDiff, 0, Width);
                }
            }

            public float Height
            {
                get { return _size.y; }
                set { _size.y = value; }
            }

            public float FreeSpace { get; private set; }

            public List<RectTransform> Items { get; private set; }

            /// <summary>
            /// Spacing is charged only from the second item on, and FreeSpace is clamped at 0. For
            /// example, with width 200 and padding 10 per side, free space starts at 180; a
            /// 100-wide item leaves 80, and a 50-wide item with spacing 5 leaves 25.
            /// </summary>
            public void Add (RectTransform item)
            {
                Items.Add (item);
                float spacing = Items.Count > 1 ? Spacing : 0;
                FreeSpace = Mathf.Clamp (FreeSpace - LayoutUtility.GetPreferredSize (item, 0) - spacing, 0, Width);
            }

            public int Index { get; private set; }

            Vector2 _size = Vector2.zero;
            
            /// <summary>
            /// The x sizes are seeded with the horizontal padding so that later sums include it.
            /// The y sizes start at zero and are filled by the vertical pass.
            /// </summary>
            public Row(int index, Vector2 size, float spacing, RectOffset padding) 
            {
                Items = new List<RectTransform>();

                Index = index;
                _size = size;
                Spacing = spacing;
                Padding = padding;
                FreeSpace = Width - padding.horizontal;

                MinSize.x = padding.horizontal;
                PreferredSize.x = padding.horizontal;
                FlexibleSize.x = 0f;
            }

            /// <summary>
            /// Extra space per unit of flexible size. For example, size 300, preferred 200 and
            /// flexible 2 give 50. Returns 0 when there is no extra space or no flexible item.
            /// </summary>
            public float GetItemFlexibleMultiplier (int axis)
            {
                return (Size[axis] > PreferredSize[axis] && FlexibleSize[axis] > 0) ? (Size[axis] - PreferredSize[axis]) / FlexibleSize[axis] : 0;
            }
        }

        [SerializeField]
        Vector2 m_Spacing = Vector2.zero;
        /// <summary>
        /// x separates items within a row and y separates rows; SetProperty marks the layout dirty
        /// when the value changes.
        /// </summary>
        public Vector2 spacing { get { return m_Spacing; } set { SetProperty(ref m_Spacing, value); } }

        [NonSerialized]
        List<Row> rows = new List<Row>();

        int _rowCount;
        
        /// <summary>
        /// The getter reads rows.Count, while the setter compares against the last assigned
        /// _rowCount, so the event fires only when a different value is assigned.
        /// </summary>
        public int RowCount
        {
            get
            {
                return rows.Count;
            }
            private set
            {
                if (_rowCount == value)
                    return;
                
                _rowCount = value;
                OnRawCountWasChanged?.Invoke();
            }
        }
        public Action OnRawCountWasChanged;
        
        public override void CalculateLayoutInputHorizontal ()
        {
            // The base call refreshes rectChildren, which RearrangeElements reads.
            base.CalculateLayoutInputHorizontal ();
            RearrangeElements ();
        }

        private void RearrangeElements ()
        {
            float calculatedMin = padding.horizontal;
            
            rows.Clear ();

            // With no children, only the padding is reported as the width.
            if (rectChildren.Count == 0)
            {
                SetLayoutInputForAxis (calculatedMin, calculatedMin, calculatedMin, 0);
                RowCount = 0;
                return;
            }
           
            float min = calculatedMin, preferred = calculatedMin, flexible = 0;

            int currentRow = 0;
            
            // Rows use the group's current rect width, so wrapping follows the width from the
            // previous layout.
            Row row = new Row(currentRow, rectTransform.rect.size, spacing.x, padding);
            rows.Add (row);

            foreach (var item in rectChildren)
            {
                float minSize = LayoutUtility.GetMinSize (item, 0);
                float preferredSize = LayoutUtility.GetPreferredSize (item, 0);
                float flexibleSize = LayoutUtility.GetFlexibleSize (item, 0);

                // Wraps only when the row already has an item, so an item wider than the row gets
                // a row of its own. With free space 25, a 20-wide item and spacing 5, the test 25
                // < 25 is false and the item stays on the row.
                if (row.Items.Count > 0 && row.FreeSpace < preferredSize + spacing[0])
                {
                    // The finished row's totals are folded into the group maxima before the new
                    // row replaces it.
                    min = Mathf.Max (row.MinSize[0], min);
                    preferred = Mathf.Max (row.PreferredSize[0], preferred);
                    flexible = Mathf.Max (row.FlexibleSize[0], flexible);
                    row = new Row (++currentRow, rectTransform.rect.size, spacing[0], padding);
                    rows.Add (row);
                }

                // The first item in a row gets no leading spacing.
                float _spacing = row.Items.Count == 0 ? 0 : spacing[0];
                row.MinSize[0] = row.MinSize[0] + minSize + _spacing;
                row.PreferredSize[0] = row.PreferredSize[0] + preferredSize + _spacing;
                row.FlexibleSize[0] = row.FlexibleSize[0] + flexibleSize;
                row.Add (item);
            }

            // The last row is never folded inside the loop, so it is folded here; preferred is
            // also raised to at least min.
            min = Mathf.Max (row.MinSize[0], min);
            preferred = Mathf.Max (min, Mathf.Max (row.PreferredSize[0], preferred));
            flexible = Mathf.Max (row.FlexibleSize[0], flexible);

            RowCount = rows.Count;
            SetLayoutInputForAxis (min, preferred, flexible, 0);
        }

        public override void CalculateLayoutInputVertical ()
        {
            RearrangeRows ();
        }

        private void RearrangeRows ()
        {
            // Without rows (no children), every vertical input is zero.
            if (rows.Count == 0)
            {
                SetLayoutInputForAxis (0, 0, 0, 1);
                return;
            }
            
            float calculatedMin = padding.vertical, min = calculatedMin, preferred = calculatedMin, flexible = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                foreach (RectTransform item in row.Items)
                {
                    float minSize = LayoutUtility.GetMinSize (item, 1);
                    float preferredSize = LayoutUtility.GetPreferredSize (item, 1);
                    float flexibleSize = LayoutUtility.GetFlexibleSize (item, 1);

                    // A row's vertical sizes are the largest among its items.
                    row.MinSize[1] = Mathf.Max (minSize, row.MinSize[1]);
                    row.PreferredSize[1] = Mathf.Max (preferredSize, row.PreferredSize[1]);
                    row.FlexibleSize[1] = Mathf.Max (flexibleSize, row.FlexibleSize[1]);
                }

                // The row keeps its preferred height, which SetElementsVertical uses to step to
                // the next row.
                row.Height = row.PreferredSize[1];

                // Vertical spacing is added only between rows, not above the first one.
                float spacingY = i > 0 ? spacing[1] : 0;

                min = min + row.MinSize[1] + spacingY;
                preferred = preferred + row.PreferredSize[1] + spacingY;
                flexible = flexible + row.FlexibleSize[1];
            }

            SetLayoutInputForAxis (min, preferred, flexible, 1);
        }

        public override void SetLayoutHorizontal ()
        {
            SetElementsHorizontal ();
        }

        /// <summary>
        /// Every row starts at the same x from GetPos(0), and items follow one another with
        /// spacing. Each width is the preferred size plus its share of the row's leftover space,
        /// capped at the inner width.
        /// </summary>
        private void SetElementsHorizontal ()
        {
            Vector2 size = rectTransform.rect.size;
            float initialPosition = GetPos (0);
            // GetMinMaxLerp returns 1, so the Lerp below yields the preferred size.
            float programmedProportion = GetMinMaxLerp (0);
            float maxX = size[0] - padding.horizontal;
            foreach (var row in rows)
            {
                var py = initialPosition;
                var itemFlexibleMultiplier = row.GetItemFlexibleMultiplier (0);
                foreach (RectTransform item in row.Items)
                {
                    float minSize = LayoutUtility.GetMinSize (item, 0);
                    float preferredSize = LayoutUtility.GetPreferredSize (item, 0);
                    float flexibleSize = LayoutUtility.GetFlexibleSize (item, 0);

                    float pos = Mathf.Lerp (minSize, preferredSize, programmedProportion);
                    pos += flexibleSize * itemFlexibleMultiplier;
                    pos = Mathf.Min (pos, maxX);
                    SetChildAlongAxis (item, 0, py, pos);
                    py += pos + spacing[0];
                }
            }
        }

        public override void SetLayoutVertical ()
        {
            SetElementsVertical ();
        }

        /// <summary>
        /// Items in a row share the row's top y. The y position advances by the row height, plus
        /// its flexible share, plus spacing.
        /// </summary>
        private void SetElementsVertical ()
        {
            Vector2 size = rectTransform.rect.size;
            float currntPanelYPosition = GetPos (1);
            float programmedProportion = GetMinMaxLerp (1);
            foreach (var row in rows)
            {
                // Uses the group-wide multiplier from the method below, not the row's, so every
                // row gets the same factor.
                float itemFlexibleMultiplier = GetItemFlexibleMultiplier (1);
                foreach (RectTransform item in row.Items)
                {
                    float minSize = LayoutUtility.GetMinSize (item, 1);
                    float preferredSize = LayoutUtility.GetPreferredSize (item, 1);
                    float flexibleSize = LayoutUtility.GetFlexibleSize (item, 1);

                    float pos = Mathf.Lerp (minSize, preferredSize, programmedProportion);
                    pos = pos + flexibleSize * itemFlexibleMultiplier;
                    pos = Mathf.Min (pos, size[1]);
                    SetChildAlongAxis (item, 1, currntPanelYPosition, pos);
                }
                currntPanelYPosition += row.Height + row.FlexibleSize[1] * itemFlexibleMultiplier + spacing[1];
            }
        }

        /// <summary>
        /// Uses the padding edge unless nothing is flexible and the total preferred size is smaller
        /// than the rect. In that case GetStartOffset places the content (minus padding) according
        /// to the child alignment.
        /// </summary>
        private float GetPos (int axis)
        {
            float size = rectTransform.rect.size[axis];
            float pos = axis == 0 ? padding.left : padding.top;
            if (GetTotalFlexibleSize (axis) == 0 && GetTotalPreferredSize (axis) < size)
                pos = GetStartOffset (axis, GetTotalPreferredSize (axis) - (axis == 0 ? padding.horizontal : padding.vertical));
            return pos;
        }

        private float GetMinMaxLerp (int axis)
        {
            return 1f;
        }

        /// <summary>
        /// Leftover space per unit of total flexible size. For example, size 400, total preferred
        /// 300 and total flexible 4 give 25; otherwise it returns 0.
        /// </summary>
        private float GetItemFlexibleMultiplier (int axis)
        {
            float size = rectTransform.rect.size[axis];

            float min = 0;
            if (size > GetTotalPreferredSize (axis) && GetTotalFlexibleSize (axis) > 0)
                min = ((size - GetTotalPreferredSize (axis)) / GetTotalFlexibleSize (axis));
            return min;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Clearing the rows and assigning their count (0) notifies listeners if the count was
            // not already 0.
            rows.Clear();
            RowCount = rows.Count;
        }
    }
}
