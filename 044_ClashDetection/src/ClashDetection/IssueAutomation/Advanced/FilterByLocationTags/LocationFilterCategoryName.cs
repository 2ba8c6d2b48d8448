using UnityEngine;
using ui6;
using ui6.Translations;
using Color = UnityEngine.Color;
using Evvirel.Extensions;
using Evvirel.Clashes;
using Service.Common;
using ClashDetection.ResultsPanel;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    /// <summary>
    /// Location categories that the advanced automation can filter by.
    /// </summary>
    public enum LocationFilterCategoryName
    {
        Levels,
        Rooms,
        Spaces,
        Zones,
        Areas
    }
}
