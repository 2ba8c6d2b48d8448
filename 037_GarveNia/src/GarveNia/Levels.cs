/*
 * Turns each Level in the current document into a vim level definition named and identified by the
 * level name, and returns null when there are none.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using amazon.lib;
using Document = Autodesk.Revit.DB.Document;

namespace GarveNia;

internal static class Levels
{
    public static List<vim.LevelDef> GetFromCurrentScene()
    {
        var doc = DocumentStack.GetCurrentDocument();
        var levelEnum =
            new FilteredElementCollector(doc)
                .OfClass(typeof(Level));

        // Its Z is negated into every level's offsetToBase, so a base point at Z 3 gives -3.
        var basePointPos = CommonUtils.GetProjectBasePoint(doc);

        List<vim.LevelDef> res = null;
        foreach (var elem in levelEnum)
        {
            if (elem is not Level level) continue;

            (res ??= new List<vim.LevelDef>()).Add(new vim.LevelDef
            {
                id = level.Name,
                name = level.Name,
                elevation = (float)level.ProjectElevation,
                offsetToBase = (float)-basePointPos.Z,
                offsetToSurvey = 0f,
            });
        }

        Log.Write($"{res?.Count ?? 0} levels");
        return res;
    }
}
