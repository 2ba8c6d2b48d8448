/*
 * Yes/no filter that treats a sheet as having an overlay when its inner sheet data holds at least
 * one viewport.
 */
using static ralveto.Project;
using ralveto;


namespace documents.v2.filtering
{
    public class SheetFilterByHasOverlay : YesNoFilterBase
    {
        public SheetFilterByHasOverlay()
        {
            IsStaticFilter = true;
        }

        public override bool PassFilter(Sheet sheet)
        {
            if (sheet == null)
                return false;

            // A missing inner sheet or viewport list counts as no overlay.
            bool hasOverlay = sheet.sheet?.viewPorts != null && sheet.sheet.viewPorts.Count > 0;
            return Model.Pass(hasOverlay);
        }
    }
}
