using System;

namespace aux
{
    /// <summary>
    /// Calculates the spaces between some card-like UI chunks with uniform internal horizontal space in different rows.
    /// </summary>
    public sealed class EquidistantChunkSpaceCalculator : IChunkSpaceCalculator
    {
        /// <summary>
        /// Both values are in pixels. Padding is added once to each outer space, on top of the
        /// spacing between items.
        /// </summary>
        readonly int padding;
        readonly int minHorizontalSpace;

        public EquidistantChunkSpaceCalculator(int padding, int minHorizontalSpace)
        {
            this.padding = padding;
            this.minHorizontalSpace = minHorizontalSpace;
        }

        /// <summary>
        /// Returns the widths of the itemsInRow + 1 spaces, from left to right, and the number of
        /// items in the row. Example: rawWidth 500, padding 10, min space 20, item 100 gives 3
        /// items and spaces [55,45,45,55].
        /// </summary>
        public (int[], int) CalculateSpacesAndNumberOfElementsInRow(int rawWidth, int itemWidth)
        {
            var advWidth = rawWidth - padding * 2 - minHorizontalSpace;
            // A non-positive itemWidth makes one item fill the whole row, so only one fits.
            var advItemWidth = itemWidth > 0 ? itemWidth + minHorizontalSpace : advWidth;
            // At least one item is placed even when it is wider than the row.
            var itemsInRow = Math.Max(1, advWidth / advItemWidth);
            // When not even one full item step fits, there is nothing left over to spread out, so
            // the spacing stays at the minimum.
            var mod = advWidth > advItemWidth ? advWidth % advItemWidth : 0;
            var horizontalSpacing = mod > 0 ? minHorizontalSpace + mod / (itemsInRow + 1) : minHorizontalSpace;
            var spaces = new int[itemsInRow + 1];
            for (var i = 0; i < itemsInRow + 1; i++)
            {
                spaces[i] = horizontalSpacing;
                if (i == 0 || i == itemsInRow) //first or last space
                {
                    spaces[i] += padding;
                }
            }

            var minRowWidth = padding + itemWidth * itemsInRow + horizontalSpacing * (itemsInRow + 1) + padding;
            var restWidth = rawWidth - minRowWidth;

            // Leftover pixels go to the spaces in mirrored pairs, from the outer ones inward. With
            // 5 spaces the cycle is (0,4), (1,3), then 2 alone. With 4 spaces it is (0,3), (1,2).
            var center = spaces.Length / 2;
            var end = spaces.Length % 2 + center;
            var isEven = spaces.Length % 2 == 0;
            var index = 0;
            while (restWidth >= 2)
            {
                if (index == end - 1 && !isEven)
                {
                    spaces[index]++;
                    restWidth--;
                }
                else
                {
                    spaces[index]++;
                    spaces[spaces.Length - index - 1]++;
                    restWidth -= 2;
                }

                index++;
                if (index > end - 1)
                {
                    index = 0;
                }
            }

            // Any remainder the pair loop did not use goes to the middle slot.
            if (restWidth != 0)
            {
                spaces[end - 1]++;
            }

            return (spaces, itemsInRow);
        }
    }
}
