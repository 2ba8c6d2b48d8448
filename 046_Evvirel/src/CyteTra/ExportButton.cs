/*
 * Ribbon button whose click starts an export by calling CmdExport, with a null argument, on the
 * service's master client.
 */
using System.Drawing;
using Inventor;
using amazon.lib;
using System;
using System.Windows.Threading;
using DorviLin;

namespace CyteTra
{
    //Add-In button
    internal class ExportButton : Button
    {
        public ExportButton(
            string displayName,
            string internalName,
            CommandTypesEnum commandType,
            string clientId,
            string description,
            string tooltip,
            Icon standardIcon,
            Icon largeIcon,
            ButtonDisplayEnum buttonDisplayType) : base(displayName, internalName, commandType, clientId, description, tooltip, standardIcon, largeIcon, buttonDisplayType)
        {
        }

        protected override void ButtonDefinition_OnExecute(Inventor.NameValueMap context)
        {
            try
            {
                // The as-cast yields null when the master is not an AppCadMasterClient, so the
                // call throws; that and any exception from CmdExport are logged below and go no
                // further.
                AppCadMasterClient master = ServiceClient.Singleton.appMaster as AppCadMasterClient;
                master.CmdExport(null);
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured during ExportButton creation: ", ex.ToString());
            }
        }
    }
}
