/*
 * Builds the positioning choices for a combo box and finds which entry to select. The list always
 * starts with the host app's built-in positionings. Custom positionings from the connected CAD are
 * fetched over RPC and appended, but only when a client is given and the reply is Ok with data;
 * any other reply leaves just the built-in items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using SharedGui.Scheduler.Helpers;
using vim;

namespace BribeRo.Positioning
{
    internal static class PositioningHelper
    {
        internal static async Task<List<PositioningUiItem>> GetPositioningComboBoxItemsAsync(HostApp.Id id, AppCadMirrorClient appCad)
        {
            var items = HostApp.PluginPositioningEnum(id).Select(
                x => new PositioningUiItem(x));

            if (appCad == null)
            {
                return items.ToList();
            }

            var response = await appCad.rpc.requestAsync("RpcRequest_Positionings_RpcGetCustomPositionings", null);

            if (response.status != RPC.Result.Ok || response.data == null)
            {
                return items.ToList();
            }

            var customItems = Positionings.Deserialize(response.data).list.Select(
                p => new PositioningUiItem(PositioningType.Custom, p.Name));

            return items.Concat(customItems).ToList();
        }

        /// <summary>
        /// Returns the index of the first item with the given type. If none matches, it logs a line
        /// and returns 0. For example, with types [X, Custom, Custom] and a request for Custom, the
        /// result is 1.
        /// </summary>
        internal static int GetPositioningComboBoxItemIndex(IEnumerable<PositioningUiItem> items, PositioningType positioningType)
        {
            int itemIndex = 0;

            foreach (var item in items)
            {
                if (item.PositioningType == positioningType)
                {
                    return itemIndex;
                }

                itemIndex += 1;
            }

            Log.Write($"GetPositioningComboBoxItemIndex: positioningType '{positioningType}' not found");
            return 0;
        }
    }
}
