/*
 * Reads phase settings from a Revit view's parameters: the name of the view's phase, and its phase
 * filter mapped to Sheets.PhaseFilterEnum. Both methods catch and log every exception and return a
 * default value instead of throwing.
 */
using System;
using Autodesk.Revit.DB;

namespace GarveNia
{
    public static class Phases
    {
        /// <summary>
        /// Returns the phase element's name. It returns "New Construction" only when the view has
        /// no VIEW_PHASE parameter, and an empty string when the document is missing or invalid,
        /// the phase id is invalid, the phase element is not found, or an exception is logged,
        /// which includes a null view.
        /// </summary>
        public static string GetCurrentPhaseName(View view)
        {
            string phaseName = "";

            try
            {
                if (view.Document != null &&
                    view.Document.IsValidObject)
                {
                    Parameter w = view.get_Parameter(BuiltInParameter.VIEW_PHASE);

                    if (w != null)
                    {
                        ElementId phaseId = w.AsElementId();

                        if (phaseId != ElementId.InvalidElementId)
                        {
                            Element phase
                              = view.Document.GetElement(phaseId);

                            if (phase != null)
                            {
                                phaseName = phase.Name;
                            }
                        }
                    }
                    else
                    {
                        phaseName = "New Construction";
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("GetCurrentPhaseName exception: {0}", ex.ToString());
            }

            return phaseName;
        }

        /// <summary>
        /// Starts from Complete, which is also the result for a null view, an invalid document, an
        /// unrecognised filter name or a logged exception. A missing filter parameter, or one
        /// holding an invalid id, gives None.
        /// </summary>
        public static Sheets.PhaseFilterEnum GetPhaseFilterView(View view)
        {
            Sheets.PhaseFilterEnum phaseFilter = Sheets.PhaseFilterEnum.Complete;
            try
            {
                if (view != null && view.Document != null && view.Document.IsValidObject)
                {
                    Parameter phaseFilterParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);

                    if (phaseFilterParameter == null ||
                        phaseFilterParameter.AsElementId() == ElementId.InvalidElementId)
                        phaseFilter = Sheets.PhaseFilterEnum.None;
                    else
                    {
                        // Matching is by lower-cased substring in the order below, and the first
                        // hit wins: a filter named "Show Previous + New" contains "previous + new"
                        // and maps to PreviousAndNew.
                        string phaseFilterStr = view.Document.GetElement(phaseFilterParameter.AsElementId()).Name.ToLower();

                        if (phaseFilterStr.Contains("complete"))
                            return Sheets.PhaseFilterEnum.Complete;
                        else if (phaseFilterStr.Contains("demo + new"))
                            return Sheets.PhaseFilterEnum.DemolishedAndNew;
                        else if (phaseFilterStr.Contains("show all"))
                            return Sheets.PhaseFilterEnum.All;
                        else if (phaseFilterStr.Contains("previous + demo"))
                            return Sheets.PhaseFilterEnum.PreviousAndDemolished;
                        else if (phaseFilterStr.Contains("previous + new"))
                            return Sheets.PhaseFilterEnum.PreviousAndNew;
                        else if (phaseFilterStr.Contains("previous phase"))
                            return Sheets.PhaseFilterEnum.Previous;
                        else if (phaseFilterStr.Contains("show new"))
                            return Sheets.PhaseFilterEnum.New;
                    }
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteOnce(1, $"Error at GetPhaseFilterView : {e.Message}");
            }

            return phaseFilter;
        }
    }
}
