/*
 * Turns property-search matches into highlight intervals along the scroll content. It first
 * recomputes each property's vertical offset from the category and property heights. It then
 * passes the offset and height of each matched property to the IntervalsHighlight, between Prepare
 * and Finish.
 */
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// we have group of elements -> props of selected object or elements on which active search filter is applied
/// we have set of intervals
/// for each item we build 
/// </summary>
public class PropertiesAdapterIntervalsHighlight
{
    private RectTransform contentRT;
    IntervalsHighlight intervals;
    private List<PropertiesCategoryPresenter> categories;

    public PropertiesAdapterIntervalsHighlight(List<PropertiesCategoryPresenter> categories, IntervalsHighlight highlight,
                                                RectTransform contentRT)
    {
        this.categories = categories;
        this.intervals = highlight;
        this.contentRT = contentRT;
    }

    /// <summary>
    /// Keeps a running sum of heights in display order. Each category header adds its height, and
    /// only open categories assign positions to their properties. For example, a header 30 high
    /// with two properties 20 high places them at 30 and 50.
    /// </summary>
    private void UpdatePropsPosY()
    {
        float height = 0;
        foreach (var c in categories)
        {
            height += c.height;
            if (c.IsOpen)
            {
                c.ForEachProp(prop =>
                {
                    prop.PosY = height;
                    height += prop.height;
                });
            }
        }
    }

    public void RebuildIntervals(List<PropertiesFinder.FindedElement> findedElements)
    {
        // With no matches the highlight is cleared, and the positions are not recomputed.
        if (findedElements.Count == 0)
        {
            this.intervals.Clear();
            return;
        }

        UpdatePropsPosY();
        this.intervals.Prepare(this.contentRT.rect.height);

        var prev = new PropertiesFinder.FindedElement();
        foreach (var element in findedElements)
        {
            // Consecutive matches on the same property add only one interval.
            if (element.Element != prev.Element)
            {
                prev = element;
                this.intervals.AddElement(element.Element.PosY, element.Element.height);
            }
        }

        this.intervals.Finish();
    }
}
