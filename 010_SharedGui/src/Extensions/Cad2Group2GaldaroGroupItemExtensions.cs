/*
 * Builds the tooltip text for a group item from its model path name and the source file name of
 * the first entry in its group.
 */
using System.Linq;
using PellaTia;
using vim;

namespace SharedGui.Extensions;

public static class Cad2Group2GaldaroGroupItemExtensions
{
    public static string GetUiTooltip(this CadGroup2EvvirelGroupItem item)
    {
        var originalUiGroupItem = item.CadModelPathName;
        // First() throws if cadGroup is empty, so each item needs at least one entry.
        var sourceFileNameUiCadItem = item.cadGroup.First().sourceFileName;

        // With no source file name, the tooltip is the bare model path. Otherwise the format
        // resource receives the path and then the file name.
        return string.IsNullOrEmpty(sourceFileNameUiCadItem)
            ? originalUiGroupItem
            : string.Format(Resources.MergeLinks_ModelTooltip, originalUiGroupItem, sourceFileNameUiCadItem);
    }
}
