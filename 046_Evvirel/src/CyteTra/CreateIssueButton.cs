/*
 * Ribbon button that asks the CAD master client for a switchback link and, once the link arrives,
 * builds a new-issue request from it and passes the request back to that same master.
 */
using System;
using System.Windows.Threading;
using Inventor;
using amazon.lib;
using Evvirel;
using DorviLin;
using vim;

namespace CyteTra
{
    internal class CreateIssueButton : Button
    {
        public CreateIssueButton(
            string displayName,
            string internalName,
            CommandTypesEnum commandType,
            string clientId,
            string description,
            string tooltip,
            System.Drawing.Icon standardIcon,
            System.Drawing.Icon largeIcon,
            ButtonDisplayEnum buttonDisplayType) : base(displayName, internalName, commandType, clientId, description, tooltip, standardIcon, largeIcon, buttonDisplayType)
        {
        }

        protected override void ButtonDefinition_OnExecute(Inventor.NameValueMap context)
        {
            try
            {
                if (InventorPlugin.Instance == null)
                    return;

                AppMasterClient masterClient = ServiceClient.Singleton.appMaster;
                
                // Proceeds only when the master is an AppCadMasterClient with no busy command;
                // otherwise the click silently does nothing.
                if (masterClient is AppCadMasterClient cadMaster)
                {
                    if (cadMaster.isCmdBusy)
                        return;

                    cadMaster.RequestGetSwitchbackLink((switchbackLink) =>
                    {
                        // The request is built on InventorPlugin's dispatcher thread, queued at
                        // Normal priority, not on the thread running the callback.
                        InventorPlugin.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (IssueTracker.TryCreateNewIssueRequest(switchbackLink, out var request))
                            {
                                cadMaster.CommandNewIssueExecuted(request);
                            }
                        }));
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown later inside the callback or the dispatched action are not
                // caught here.
                Log.Write("Exception occured during IssueTrackerButton creation: ", ex.ToString());
            }
        }
    }
}
