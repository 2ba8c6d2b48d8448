// StandardAddInServer.Activate, which Inventor calls when it loads the add-in; written from its callers, as its source is missing
// (nothing creates InventorPlugin without it).
using System;
using System.Collections.Generic;
using System.Drawing;
using amazon.lib;
using CyteTra.Properties;
using Inventor;

namespace CyteTra
{
    public partial class StandardAddInServer
    {
        /// <summary>
        /// Starts the plug-in (and its hub link), creates the four ribbon buttons with the icons
        /// of the active theme, puts them into the Part, Drawing and Assembly ribbons, and hooks
        /// the ribbon-reset, option-change and document events.
        /// </summary>
        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            try
            {
                m_inventorApplication = addInSiteObject.Application;
                Button.InventorApplication = m_inventorApplication;

                var plugin = new Evvirel.InventorPlugin(addInSiteObject);

                bool dark = string.Equals(m_inventorApplication.ThemeManager.ActiveTheme?.Name, "DarkTheme", StringComparison.OrdinalIgnoreCase);
                Icon export3d = dark ? Resources.export3d_dark : Resources.export3d;
                Icon issueTracker = dark ? Resources.issue_tracker_dark : Resources.issue_tracker;
                Icon newIssue = dark ? Resources.new_issue_dark : Resources.new_issue;
                Icon linkSettings = dark ? Resources.link_settings_dark : Resources.link_settings;

                m_exportButton = new ExportButton("Export", "Autodesk:CyteTra:ExportButton", CommandTypesEnum.kShapeEditCmdType, addInCLSIDString,
                    "Export the model", "Export the model", new Icon(export3d, new Size(16, 16)), export3d, ButtonDisplayEnum.kAlwaysDisplayText);
                m_IssueTrackerButton = new IssueTrackerButton("Issue Tracker", "Autodesk:CyteTra:IssueTrackerButton", CommandTypesEnum.kShapeEditCmdType, addInCLSIDString,
                    "Open the issue tracker", "Open the issue tracker", new Icon(issueTracker, new Size(16, 16)), issueTracker, ButtonDisplayEnum.kAlwaysDisplayText);
                m_CreateIssueButton = new CreateIssueButton("New Issue", "Autodesk:CyteTra:CreateIssueButton", CommandTypesEnum.kShapeEditCmdType, addInCLSIDString,
                    "Create an issue", "Create an issue", new Icon(newIssue, new Size(16, 16)), newIssue, ButtonDisplayEnum.kAlwaysDisplayText);
                m_LinkSettingsButton = new LinkSettingsButton("Link Settings", "Autodesk:CyteTra:LinkSettingsButton", CommandTypesEnum.kShapeEditCmdType, addInCLSIDString,
                    "Project link settings", "Project link settings", new Icon(linkSettings, new Size(16, 16)), linkSettings, ButtonDisplayEnum.kAlwaysDisplayText);

                plugin.SetUIButtons(new List<ButtonDefinition> { m_exportButton.ButtonDefinition, m_IssueTrackerButton.ButtonDefinition, m_CreateIssueButton.ButtonDefinition, m_LinkSettingsButton.ButtonDefinition });

                if (firstTime)
                {
                    UserInterfaceEvents_OnResetRibbonInterface(null);
                }

                m_userInterfaceEvents = m_inventorApplication.UserInterfaceManager.UserInterfaceEvents;
                UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate = new UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(UserInterfaceEvents_OnResetRibbonInterface);
                m_userInterfaceEvents.OnResetRibbonInterface += UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate;

                m_inventorApplication.ApplicationEvents.OnApplicationOptionChange += ApplicationEvents_OnApplicationOptionChange;
                m_inventorApplication.ApplicationEvents.OnCloseDocument += (_Document doc, string name, EventTimingEnum timing, NameValueMap context, out HandlingCodeEnum code) =>
                    plugin.OnDocumentClose(doc as Document, name, timing, context, out code);
                m_inventorApplication.ApplicationEvents.OnActivateDocument += (_Document doc, EventTimingEnum timing, NameValueMap context, out HandlingCodeEnum code) =>
                    plugin.OnDocumentActivate(doc as Document, timing, context, out code);
            }
            catch (Exception ex)
            {
                Log.Write("Activate exception: ", ex.ToString());
            }
        }
    }
}
