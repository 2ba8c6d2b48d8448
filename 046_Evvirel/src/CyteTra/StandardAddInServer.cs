/*
 * Inventor add-in server that holds the four ribbon buttons and keeps their placement and icons in
 * step with Inventor. In its ribbon-reset handler it adds a panel holding all four buttons to the
 * Add-Ins tab of the Part, Drawing and Assembly ribbons. Around an application option change it
 * compares the theme name seen before and after, and swaps every button's icons between the light
 * and dark resource sets. Deactivate drops the application reference and forces a garbage
 * collection.
 */
using DorviLin;
using CyteTra.Properties;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Inventor;
using amazon.lib;
using System.Windows.Threading;
using System.Reflection;

namespace CyteTra
{
    [GuidAttribute("f409fa05-7b49-4c96-a10b-c389d58fb9df")]
    public partial class StandardAddInServer : Inventor.ApplicationAddInServer
    {

        private Inventor.Application m_inventorApplication;
        private UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate;
        private UserInterfaceEvents m_userInterfaceEvents;

        private ExportButton m_exportButton;
        private IssueTrackerButton m_IssueTrackerButton;
        private CreateIssueButton m_CreateIssueButton;
        private LinkSettingsButton m_LinkSettingsButton;
        private string activeTheme;

        private string addInCLSIDString
        {
            get
            {
                // Gives the class's Guid attribute value in braces, the form passed as the panel's
                // client id; without the attribute the ?. yields null and the result is "{}".
                String guidStr = "{" + ((GuidAttribute)System.Attribute.GetCustomAttribute(typeof(StandardAddInServer), typeof(GuidAttribute)))?.Value + "}";

                return guidStr;
            }
        }

        public StandardAddInServer()
        {

        }

        private void ApplicationEvents_OnApplicationOptionChange(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode)
        {
            // The kBefore call only records the current theme name in activeTheme, for the kAfter
            // call of the same change to compare against.
            if (BeforeOrAfter == EventTimingEnum.kBefore)
            {
                activeTheme = m_inventorApplication.ThemeManager.ActiveTheme.Name;
            }
            else if (BeforeOrAfter == EventTimingEnum.kAfter)
            {
                // Icons change only on a DarkTheme to LightTheme or LightTheme to DarkTheme
                // switch, compared without case; any other pair, or an unchanged theme, leaves
                // them as they are.
                if (activeTheme.Equals("DarkTheme", StringComparison.OrdinalIgnoreCase) && m_inventorApplication.ThemeManager.ActiveTheme.Name.Equals("LightTheme", StringComparison.OrdinalIgnoreCase))
                {
                    SetLightThemeIcons();
                }
                else if (activeTheme.Equals("LightTheme", StringComparison.OrdinalIgnoreCase) && m_inventorApplication.ThemeManager.ActiveTheme.Name.Equals("DarkTheme", StringComparison.OrdinalIgnoreCase))
                {
                    SetDarkThemeIcons();
                }
            }
            HandlingCode = HandlingCodeEnum.kEventHandled;

            return;
        }

        /// <summary>
        /// Each standard icon is the version of the resource closest to 16 by 16, picked by the
        /// Icon(Icon, Size) constructor; each large icon uses the resource as loaded.
        /// </summary>
        private void SetDarkThemeIcons()
        {
            m_exportButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.export3d_dark, new Size(16,16)));
            m_exportButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.export3d_dark);

            m_IssueTrackerButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.issue_tracker_dark, new Size(16, 16)));
            m_IssueTrackerButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.issue_tracker_dark);

            m_CreateIssueButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.new_issue_dark, new Size(16,16)));
            m_CreateIssueButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.new_issue_dark);

            m_LinkSettingsButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.link_settings_dark, new Size(16, 16)));
            m_LinkSettingsButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.link_settings_dark);
        }

        /// <summary>
        /// Mirror of SetDarkThemeIcons using the light resources, with the same 16 by 16 standard
        /// and as-loaded large icons.
        /// </summary>
        private void SetLightThemeIcons()
        {
            m_exportButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.export3d, new Size(16, 16)));
            m_exportButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.export3d);

            m_IssueTrackerButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.issue_tracker, new Size(16, 16)));
            m_IssueTrackerButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.issue_tracker);

            m_CreateIssueButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.new_issue, new Size(16,16)));
            m_CreateIssueButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.new_issue);

            m_LinkSettingsButton.ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(new Icon(Resources.link_settings,new Size(16, 16)));
            m_LinkSettingsButton.ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(Resources.link_settings);
        }

        public void Deactivate()
        {
            m_inventorApplication = null;

            // Forces a collection and waits for finalizers so unreferenced objects, including
            // runtime wrappers for Inventor COM objects, are finalized before Deactivate returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// No command is handled by id; the call returns at once.
        /// </summary>
        public void ExecuteCommand(int commandID)
        {
            return;
        }

        /// <summary>
        /// Null means the add-in exposes no automation object to other callers.
        /// </summary>
        public object Automation
        {
            get { return null; }
        }

        private void UserInterfaceEvents_OnResetRibbonInterface(NameValueMap context)
        {
            // One try covers all three ribbons, so a failure on Part skips Drawing and Assembly,
            // and a failure on Drawing skips Assembly; the error is only logged.
            try
            {
                Inventor.Ribbons ribbons = m_inventorApplication.UserInterfaceManager.Ribbons;
                Inventor.Ribbon ribbon = ribbons["Part"];

                AddTabToRibbon(ribbon);
                ribbon = ribbons["Drawing"];
                AddTabToRibbon(ribbon);
                ribbon = ribbons["Assembly"];
                AddTabToRibbon(ribbon);
            }
            catch (Exception ex)
            {
                Log.Write("OnResetRibbonInterface exception: ", ex.ToString());
            }
        }

        /// <summary>
        /// Adds this add-in's panel to the given ribbon's Add-Ins tab and fills it with the four
        /// button definitions, which appear in the order added: export, issue tracker, create
        /// issue, link settings.
        /// </summary>
        private void AddTabToRibbon(Ribbon ribbon)
        {
            RibbonPanel rp = ribbon.RibbonTabs["id_AddInsTab"].RibbonPanels.Add(PellaTia.Resources.ProductName, "Autodesk:CyteTra:RevRibbonPanel", addInCLSIDString,"",false);
            
            rp.CommandControls.AddButton(m_exportButton.ButtonDefinition);
            rp.CommandControls.AddButton(m_IssueTrackerButton.ButtonDefinition);
            rp.CommandControls.AddButton(m_CreateIssueButton.ButtonDefinition);
            rp.CommandControls.AddButton(m_LinkSettingsButton.ButtonDefinition);
        }
    }
}
