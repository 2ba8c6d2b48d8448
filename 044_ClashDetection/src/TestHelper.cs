/*
 * Gets the markers Markers2 holds for a sheet and keeps only those whose marker data was created
 * on that sheet, matched by the sheet's UUID.
 */
using System.Collections.Generic;
using aux;
using ralveto.db;
using static ralveto.Project.Props5;
using iGUI;
using UnityEngine;
using static ralveto.Project;
using vim;
using Marker = vim.Marker;
using services;
using ralveto;

public static class TestHelper
{
    public static List<IssueSheetCache.MarkerCreateData> Get2dIssues(Sheet sheet)
    {
        var result = Singleton<Markers2>.Instance.GetSheetMarkers(sheet);
        return result.FindAll(issue => MarkersHelperShared.IsMarkerCreatedOnSheet(issue.marker.data, sheet.UUID));
    }
}
