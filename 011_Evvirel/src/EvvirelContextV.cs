/*
 * Supplies a drawing context that always reports the host's current working database and answers
 * false to boundary clipping, plot generation and PostScript output.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Evvirel
{
    public class EvvirelContextV : Context
    {
        public override Database Database
        {
            get
            {
                // Read on each access, so it follows whichever database is working at that moment
                // rather than one captured at construction.
                return HostApplicationServices.WorkingDatabase;
            }
        }
        public override bool IsBoundaryClipping
        {
            get
            {
                return false;
            }
        }
        public override bool IsPlotGeneration
        {
            get
            {
                return false;
            }
        }

        public override bool IsPostScriptOut
        {
            get
            {
                return false;
            }
        }

    }
}
