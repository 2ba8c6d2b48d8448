/*
 * Names the location tag categories. Values are implicit, so Levels is zero and reordering the
 * members changes their numbers.
 */
using UnityEngine;
using ui6;
using Color = UnityEngine.Color;
using Evvirel.Clashes;
using ClashDetection.ResultsPanel;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public enum LocationFilterCategoryName
    {
        Levels,
        Rooms,
        Spaces,
        Zones,
        Areas
    }
}
