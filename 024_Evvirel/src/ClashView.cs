/*
 * Changes temporary colours and transparency in the active document to present clashes. Everything
 * can be set to a translucent grey, the two sides of one clash highlighted in opaque red and
 * green, and those items later returned to grey or all temporary materials cleared. The static
 * fields hold state shared between calls, mainly the two current highlight lists.
 * CreateBackUpOfMaterials initialises that state, AppointGreyColor sets the background,
 * Apply_CT_MaterialAttribute highlights one clash at a time, and RecoverMaterials clears
 * everything.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Diagnostics;


namespace Evvirel
{
    public static class ClashView
    {
        static public Dictionary<int, Array> m_arrayOfMaterials;
        static public Dictionary<int, List<InwOaPath>> m_array_pathes;
        /// <summary>
        /// Items whose permanent colour has been overridden, grouped by that colour and filled by
        /// GetOverridesRecursively. The dictionary must exist, as created by
        /// CreateBackUpOfMaterials, before that method runs.
        /// </summary>
        static public Dictionary<Color, List<ModelItem>> m_recover_colors;
        /// <summary>
        /// Items currently highlighted as the first and second side of a clash; both are null after
        /// RecoverGreyColor.
        /// </summary>
        static List<ModelItem> m_selection1 = null, m_selection2 = null;

        /// <summary>
        /// Records every geometry item whose permanent colour differs from its original colour,
        /// under that permanent colour. Recursion enters only items without geometry, so children
        /// of an item that has geometry are not visited.
        /// </summary>
        static private void GetOverridesRecursively(ModelItemEnumerableCollection collection)
        {
            foreach (ModelItem model_item in collection)
            {
                if (model_item.HasGeometry)
                {
                    ModelGeometry geometry = model_item.Geometry;
                    if (geometry.OriginalColor != geometry.PermanentColor)
                    {
                        List<ModelItem> models = null;
                        if (m_recover_colors.TryGetValue(geometry.PermanentColor, out models))
                        {
                            models.Add(model_item);
                        }
                        else
                        {
                            models = new List<ModelItem>();
                            models.Add(model_item);
                            m_recover_colors.Add(geometry.PermanentColor, models);
                        }
                    }
                }
                else if (model_item.Children != null) GetOverridesRecursively(model_item.Children);
            }

        }

        /// <summary>
        /// Starts a fresh session by emptying both highlight lists and the colour map, without
        /// touching the model.
        /// </summary>
        public static void CreateBackUpOfMaterials(ProgressBarClashes progress_bar)
        {
            m_selection1 = new List<ModelItem>();
            m_selection2 = new List<ModelItem>();
            m_recover_colors = new Dictionary<Color, List<ModelItem>>();
        }


        /// <summary>
        /// Clears every temporary colour and transparency override in the active document, which
        /// undoes both the grey and the highlights. Errors are logged and not rethrown.
        /// </summary>
        static public void RecoverMaterials(ProgressBarClashes progress_bar)
        {
            try
            {
                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllTemporaryMaterials();
            }
            catch (Exception exeption)
            {
                Trace.TraceError("Recovering of materials exception :" + exeption.ToString());
                DorviLin.SLog.Write("Recovering of materials exception : {0}, stack: {1}", exeption.Message, exeption.StackTrace);
            }
        }

        /// <summary>
        /// Sets all root items to light grey at 0.9 transparency, the background against which
        /// clash items are highlighted.
        /// </summary>
        static public void AppointGreyColor(ProgressBarClashes progress_bar)
        {
            progress_bar.MakeItEmpty("Apply clashing material");
            //let's set all grey
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(
                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems, new Autodesk.Navisworks.Api.Color
                (0.8, 0.8, 0.8));
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(
                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems, 0.9);
        }

        /// <summary>
        /// Puts the highlighted items back to the grey and transparency that AppointGreyColor
        /// applies. It then clears both lists even if the override failed, so a later highlight
        /// does not restore them again.
        /// </summary>
        static public void RecoverGreyColor()
        {
            try
            {
                if (m_selection1 != null && m_selection1.Count > 0)
                {
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(
                        m_selection1, new Autodesk.Navisworks.Api.Color(0.8f, 0.8f, 0.8f));
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(
                        m_selection1, 0.9f);
                }
                if (m_selection2 != null && m_selection2.Count > 0)
                {
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(
                        m_selection2, new Autodesk.Navisworks.Api.Color(0.8f, 0.8f, 0.8f));
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(
                        m_selection2, 0.9f);
                }
            }
            catch (Exception exeption)
            {
                Trace.TraceError("Clash export RecoverGreyColor: " + exeption.ToString());
                DorviLin.SLog.Write("Clash export RecoverGreyColor : {0}, stack: {1}", exeption.Message, exeption.StackTrace);
            }

            m_selection1 = null;
            m_selection2 = null;
        }

        static public void Apply_CT_MaterialAttribute(List<ModelItem> pathes1, List<ModelItem> pathes2)
        {
            // Any previous highlight goes back to grey first, so only one clash pair stands out at
            // a time.
            if (m_selection1 != null && m_selection1.Count > 0)
            {
                RecoverGreyColor();
            }

            // The items are copied into new lists, so later changes to the caller's lists do not
            // change what RecoverGreyColor restores.
            m_selection1 = new List<ModelItem>();
            m_selection2 = new List<ModelItem>();
            foreach (ModelItem item in pathes1)
            {
                m_selection1.Add(item);
            }
            foreach (ModelItem item in pathes2)
            {
                m_selection2.Add(item);
            }

            // The first side becomes red and the second green, both fully opaque against the
            // translucent grey.
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(m_selection1, new Autodesk.Navisworks.Api.Color(1, 0, 0));
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(m_selection2, new Autodesk.Navisworks.Api.Color(0, 1, 0));
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(m_selection1, 0);
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(m_selection2, 0);
        }
    }
}
