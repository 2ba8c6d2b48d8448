/*
 * Ribbon button whose click calls CmdActivate on the service's master client, cast to
 * AppCadMasterClient.
 */
using System;
using System.Drawing;
using Inventor;
using amazon.lib;
using DorviLin;

namespace CyteTra
{
    internal class IssueTrackerButton : Button
    {
        public IssueTrackerButton(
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
                // A master that is not an AppCadMasterClient casts to null, so the call throws;
                // that and any exception from CmdActivate are logged below and go no further.
                AppCadMasterClient master = ServiceClient.Singleton.appMaster as AppCadMasterClient;
                master.CmdActivate();
            }
            catch(Exception ex)
            {
                Log.Write("Exception occured during IssueTrackerButton creation: ", ex.ToString());
            }
        }
    }
}
