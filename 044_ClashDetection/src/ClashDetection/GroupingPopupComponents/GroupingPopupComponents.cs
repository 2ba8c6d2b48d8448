/*
 * Names which element or geometry of a clash pair a selection refers to. A grouping rule yields a
 * group name, an API grouping item and a name format item.
 */
using ui6;
using static UIHelperShared;
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;
using Evvirel.Clashes;
using ClashDetection.ResultsPanel;

namespace ClashDetection.GroupingPopupComponents
{
    public enum eSelectionABValue { ElementA, ElementB, GeometryA, GeometryB };


    public interface IGroupingRule : GroupNameBricks.IBrick
    {
        bool HasBrick { get; } 
        string GetGroupingName();
        GroupingItem ConvertToAPIGroupingItem();
        SClashesNameFormatItem GetAsNameFormat();
    }

}
