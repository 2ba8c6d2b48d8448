/*
 * Gathers the enabled positioning's statistics and bundles them, together with the current layer's
 * paste function, a spawn position and the layer's point width, into the data used to paste
 * markups.
 */
using aux;
using markup;
using System.Collections.Generic;

namespace markup.create
{
    public static class IContextStatisticsExtensions
    {
        public static Dictionary<string, string> GetMarkupModeStatisticsData(this IContext context)
        {
            return context.enabledPositioning.GetMarkupModeStatisticsData();
        }

        public static CopyPasteMarkups.MarkupPasteData GetMarkupPasteData(this IContext context)
        {
            Dictionary<string, string> stats = context.GetMarkupModeStatisticsData();

            return new CopyPasteMarkups.MarkupPasteData(context.currentLayer.markups.PasteMarkup,
                                       stats,
                                       CopyPasteMarkups.GetSpawnPosition(context),
                                       context.currentLayer.markups.widthPoints);
        }
    }
}
