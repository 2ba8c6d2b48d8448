using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Cluster2D : Issue2DBase
{
    [SerializeField]
    private Graphic innerCircle;

    [SerializeField]
    private Text caption;

    [SerializeField]
    private List<Image> sectorIcons;

    public void RefreshView(bool selected, IReadOnlyList<(Color color, int count)> statusColors) {
        int total = statusColors.Sum(s => s.count);
        // Totals above 999 show a single symbol instead of a number, to fit the caption.
        caption.text = total > 999 ? aux.UserText.InfinityChar : total.ToString(); // ∞
        ToggleSelectedView(selected);
        ApplyStatuesCount(statusColors, total);
    }

    private void ToggleSelectedView(bool someElementInsideSelected) {
        if (someElementInsideSelected) {
            innerCircle.color = selectionColor;
            caption.color = Color.white;
        } else {
            innerCircle.color = Color.white;
            caption.color = Color.black;
        }
    }

    /// <summary>
    /// Splits the sector icons among statuses in proportion to their counts, e.g. 8 icons with
    /// counts 3 and 1 give 6 and 2.
    /// </summary>
    private void ApplyStatuesCount(IReadOnlyList<(Color color, int count)> statusColors, float total) {
        var weights = new List<float>(statusColors.Count);
        foreach (var x in statusColors) {
            var weight = x.count / total;
            weights.Add(weight);
        }
        //number of icons to show
        var beansCount = sectorIcons.Count;

        //fill it with initial beans count(all beans first!)
        var beansSplit = new List<int>(weights.Count);
        foreach (var w in weights) {
            var partOfTotal = Mathf.RoundToInt(w * beansCount);
            // A status with any items gets at least one icon even if its share rounds to zero,
            // which can push the sum above the icon count.
            if (w > 0 && partOfTotal == 0) {
                partOfTotal = 1;
            }

            beansSplit.Add(partOfTotal);
        }

        //calc how many beans overlap - eg rounding fraction part up
        var delta = beansSplit.Sum() - beansCount;

        //correct to match beans count
        while (delta != 0) {
            //find max bean count element to correct it(add/remove bean from it)
            int foundMax = -1;
            int idxFoundMax = -1;
            for (int i = 0; i < beansSplit.Count; i++) {
                var beansCountInSector = beansSplit[i];
                if (beansCountInSector > foundMax) {
                    idxFoundMax = i;
                    foundMax = beansCountInSector;
                }
            }

            // Excess icons are taken one at a time from the currently largest share, so small
            // statuses keep their guaranteed icon.
            if (delta > 0) {//have to remove 1 bean from max element cause of rounding stuff
                beansSplit[idxFoundMax] -= 1;
                delta--;
            } else if (delta < 0) {//have to add beans
                // A shortfall is added entirely to the largest share in one step, which ends the
                // loop.
                beansSplit[idxFoundMax] += -delta;//delta is negative, cause of check above
                delta = 0;//add all beans at oce - did it all at once to simplify algorythm
            }
        }

        // Colouring starts about a quarter of the ring in and walks backwards through the icons.
        var currentOffset = Mathf.RoundToInt(sectorIcons.Count * 0.25f) - 1;
        var idx = 0;
        for (var i = 0; i < beansSplit.Count; i++) {
            var sectorBeansCount = beansSplit[i];
            var statusColor = statusColors[i].color;

            for (int j = idx; j < idx + sectorBeansCount; j++) {
                sectorIcons[TransformIndex(currentOffset, j)].color = statusColor;
            }

            idx += sectorBeansCount;
        }
    }

    /// <summary>
    /// Wraps a negative index to the end of the list; valid only while offset minus i stays above
    /// minus the icon count.
    /// </summary>
    private int TransformIndex(int offset, int i) {
        var idx = offset - i;
        if (idx < 0) {
            idx = sectorIcons.Count + idx;
        }
        return idx;
    }
}
