/*
 * Builds one level definition per Revit level in the current document, giving them all the same
 * base offset taken from the project base point, and logs the count.
 */
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;
using vimexp;
using Color = System.Drawing.Color;

namespace GarveNia
{
    static class Levels
    {
        public static List<LevelDef> GetFromCurrentScene()
        {
            var doc = DocumentStack.GetCurrentDocument();
            var elements = new FilteredElementCollector(doc).OfClass(typeof(Level));


            // Only its Z is used, negated into each level's offsetToBase, while offsetToSurvey
            // stays zero.
            var offsetElevation = CommonUtils.GetProjectBasePoint(doc);
            
            // Stays null if the document has no levels.
            List<LevelDef> res = null;
            
            // Each level's name serves as both its id and its display name.
            foreach (var el in elements)
            {
                var level = el as Level;
                if (level == null) continue;
                
                (res ??= new List<LevelDef>()).Add(new LevelDef()
                {
                    id = level.Name,
                    name = level.Name,
                    elevation = (float)level.ProjectElevation,
                    offsetToBase = (float)((-1) * offsetElevation.Z),
                    offsetToSurvey = 0,
                });
            }

            Log.Write($"{res?.Count ?? 0} levels");
            return res;
        }
    }
}
