/*
 * Groups fixed-size items into rows so a vertical custom-height list can show them as a grid.
 * RearrangeCollection rebuilds the rows for a given row width, asking the space calculator for the
 * per-slot gaps and the number of items per row, based on the first item's width. Each row acts as
 * one list entry: its height is that of its tallest item, and it places its items left to right
 * with those gaps. Count stays zero until RearrangeCollection runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ui6
{
    public sealed class RowHolder<M> : IElementsHolderCustom, IElementsHolderGeneric<IDrawableCustomHeight>, IDisposable where M : IDrawableCustomSize
    {
        
        private readonly IReadOnlyList<M> elements;
        private readonly List<RowPresenter> rows = new List<RowPresenter>();

        private readonly IChunkSpaceCalculator spaceCalculator;

        public RowHolder(IReadOnlyList<M> elements, IChunkSpaceCalculator spaceCalculator)
        {
            this.elements = elements;
            this.spaceCalculator = spaceCalculator;
        }

        public void Dispose()
        {
            foreach (var row in rows)
            {
                row.Release();
            }

            rows.Clear();
        }

        public int Count => rows.Count;
        public int ItemsCount => elements.Count;

        public IDrawableCustomHeight Get(int i)
        {
            return rows[i];
        }

        public void RearrangeCollection(float rowWidth)
        {
            rows.Clear();

            // The rows stay empty when there are no items or no space calculator.
            if (elements?.Count is null or 0 || spaceCalculator is null)
            {
                return;
            }

            // The first item's width, truncated to int, stands in for every item; a width of 120.7
            // is read as 120.
            int width = (int)elements[0].width;
            (var spaces, int chunksCount) = spaceCalculator.CalculateSpacesAndNumberOfElementsInRow((int)rowWidth, width);

            int currentElementsInRow = 0;
            RowPresenter currentRow = null;

            foreach (var element in elements)
            {
                // Filtered items have their views released and take no slot, so the rows close up
                // around them.
                if (element.isFiltered)
                {
                    element.Release();
                    continue;
                }
                
                // A new row starts once the current one holds chunksCount items; for example, 7
                // visible items with chunksCount 3 give rows of 3, 3 and 1.
                if (currentRow == null || currentElementsInRow >= chunksCount)
                {
                    currentRow = new RowPresenter(spaces);
                    rows.Add(currentRow);
                    currentElementsInRow = 0;
                }

                currentRow.Add(element);
                currentElementsInRow++;
            }
        }

        private sealed class RowPresenter : IDrawableCustomHeight
        {
            private readonly IReadOnlyList<int> spaces;
            private readonly List<IDrawableCustomSize> elements = new List<IDrawableCustomSize>();

            public RowPresenter(IReadOnlyList<int> spaces)
            {
                this.spaces = spaces;
            }

            public void Add(IDrawableCustomSize item)
            {
                elements.Add(item);
            }

            public bool isFiltered { get => false; set { } }
            public bool IsViewExist => elements.All(element => element.IsViewExist);

            public void Create(Transform parent)
            {
                foreach (var elem in elements)
                {
                    elem.Create(parent);
                }
            }

            public void SetPosition(float x, float y)
            {
                int i = 0;
                foreach (var elem in elements)
                {
                    // Each item is preceded by the gap for its slot index, and x then moves past
                    // the item's width. With spaces 10 and 20 and widths of 100, items land at
                    // x+10 and x+130.
                    x += spaces[i];
                    elem.SetPosition(x, y);
                    i++;
                    x += elem.width;
                }
            }

            public void Release()
            {
                foreach (var item in elements)
                {
                    item.Release();
                }
            }

            public float height 
            {
                get
                {
                    float max = 0f;
                    foreach (var elem in elements)
                    {
                        max = Mathf.Max(elem.height, max);
                    }

                    return max;
                }
            }
        }
    }
}
