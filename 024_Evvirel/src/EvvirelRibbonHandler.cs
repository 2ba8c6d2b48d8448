/*
 * Connects a Navisworks ribbon tab to the add-in's actions. The attributes register a tab and
 * seven command buttons, and the handler class routes each button's command ID to a method on
 * NavisToEvvirel.InternalInstance. Navisworks calls CanExecuteCommand to decide whether a button
 * is enabled and ExecuteCommand when it is pressed, and both switch on the same ID strings.
 * Buttons are enabled only while a non-empty main document is open, and the clash button also
 * needs clash data in that document.
 */
namespace Evvirel
{
  using Autodesk.Navisworks.Api;
  using Autodesk.Navisworks.Api.Plugins;

    // Every attribute from here to the class declaration applies to EvvirelRibbonHandler. The
    // seven Command IDs registered below are the strings that ExecuteCommand and CanExecuteCommand
    // switch on.
    [Plugin("RalroTec.0.EvvirelHandler", "195beb3d-c500-4d2b-8b8f-3fa48a69f5c7",
     DisplayName = "CommandHandler1 display name",
     ToolTip = "CommandHandler1 tooltip")]

    #region Strings, Ribbon XAML и Ribbon Tab
    [Strings("EvvirelHandler.txt")]
    [RibbonLayout("EvvirelHandler.xaml")]
    [RibbonTab("ID_Tab_1", DisplayName = "Tab 1 display name")]
    #endregion Strings, Ribbon XAML и Ribbon Tab
    #region Команда 1 - Command ID_Tab_1_Panel_1_Button_1
    [Command("ID_Tab_1_Panel_1_Button_1",              // Union "Panel.Button" создает ID-имя кнопки в ленточной панели 
      DisplayName = "Button 1 display name",
      Icon = "evvirel_export_16.png",
      LargeIcon = "export3d.png",
      ToolTip = "Button 1 tooltip",
      CanToggle = true,        // Цвет кнопки - нажатая или нет
      LoadForCanExecute = true // Загрузить класс в доменную область заранее для быстрой работы
    )]
    #endregion Команда 1 - Command ID_Tab_1_Panel_1_Button_1
    #region Команда 2 - Command ID_Tab_1_Panel_1_Button_2
    [Command("ID_Tab_1_Panel_1_Button_2",
      DisplayName = "Button 2 display name",
      Icon = "issue_tracker_16.png",
      LargeIcon = "issue_tracker.png",
      ToolTip = "Button 2 tooltip",
      CanToggle = true,
      LoadForCanExecute = true
    )]
    #endregion Команда 2 - Command ID_Tab_1_Panel_1_Button_2
    #region Команда 3 - Command ID_Tab_1_Panel_1_Button_3
    [Command("ID_Tab_1_Panel_1_Button_3",
      Icon = "new_issue_16.png",
      LargeIcon = "new_issue.png",
      CanToggle = true,
      LoadForCanExecute = true
    )]
    #endregion Команда 3 - Command ID_Tab_1_Panel_1_Button_3
    #region Команда 4 - Command ID_Tab_1_Panel_1_Button_4
    [Command("ID_Tab_1_Panel_1_Button_4",
      Icon = "clash_export_16.png",
      LargeIcon = "clash_export.png",
      CanToggle = true,
      LoadForCanExecute = true
    )]
    #endregion Команда 4 - Command ID_Tab_1_Panel_1_Button_4

     #region Команда 5 - Command ID_Tab_1_Panel_1_Button_5
    [Command("ID_Tab_1_Panel_1_Button_5",
    Icon = "sheduler_16.png",
      LargeIcon = "sheduler.png",
    CanToggle = true,
      LoadForCanExecute = true
  )]
    #endregion Команда 5 - Command ID_Tab_1_Panel_1_Button_5

     #region Команда 6 - Command ID_Tab_1_Panel_1_Button_6
    [Command("ID_Tab_1_Panel_1_Button_6",
      Icon = "link_settings_16.png",
      LargeIcon = "link_settings.png",
    CanToggle = true,
      LoadForCanExecute = true
  )]
    #endregion Команда 6 - Command ID_Tab_1_Panel_1_Button_6

     #region Команда 7 - Command ID_Tab_1_Panel_1_Button_7
    [Command("ID_Tab_1_Panel_1_Button_7",
      Icon = "link_settings_16.png",
      LargeIcon = "link_settings.png",
     CanToggle = true,
      LoadForCanExecute = true
   )]
    #endregion Команда 7 - Command ID_Tab_1_Panel_1_Button_7
    public class EvvirelRibbonHandler : CommandHandlerPlugin
    {
      // Each constant must equal a Command ID declared above, character for character, because the
      // switches compare plain strings. A mismatch leaves the button doing nothing when pressed.
      // Button 7 has no constant and appears only as a literal in CanExecuteCommand.
      const string Export3dButton = "ID_Tab_1_Panel_1_Button_1";
      const string IssueTrackerButton = "ID_Tab_1_Panel_1_Button_2";
      const string NewIssueButton = "ID_Tab_1_Panel_1_Button_3";
       const string ClashSyncButton = "ID_Tab_1_Panel_1_Button_4"; 
       const string ExportSchedulerButton = "ID_Tab_1_Panel_1_Button_5"; 

       const string LinkToEvvirelButton = "ID_Tab_1_Panel_1_Button_6";
     
        // Runs the action for a pressed button. Four buttons call NavisToEvvirel.InternalInstance
        // directly, while the issue tracker and new issue buttons go through helpers that skip the
        // call when that instance is null. An ID with no matching case does nothing and still
        // returns 0.
        public override int ExecuteCommand(string commandId, params string[] parameters)
        {
            switch (commandId)
            {
                case Export3dButton:
                    NavisToEvvirel.InternalInstance.OnButtonExport();
                    break;
 
                case IssueTrackerButton:
                    IssueTrackerRibbonExecute();
                    break;
                case NewIssueButton:
                    NewIssueRibbonExecute();
                  break;
                case ClashSyncButton:
                    NavisToEvvirel.InternalInstance.OnButtonClashes();
                    break;
              case ExportSchedulerButton:
                    NavisToEvvirel.InternalInstance.OnButtonNight();
                    break;
               case LinkToEvvirelButton:
                  NavisToEvvirel.InternalInstance.OnButtonProjectLink();
                  break;
            }

            return 0;
        }

        // Every button is reported visible. Enabling is recomputed from the current document on
        // each call, so a button becomes disabled once the main document is missing or cleared.
        public override CommandState CanExecuteCommand(string commandId)
        {
            var state = new CommandState { IsVisible = true };
            switch (commandId)
            {
              
                  case ExportSchedulerButton:
                    case Export3dButton:
                    case IssueTrackerButton:
                    case NewIssueButton:
                    case LinkToEvvirelButton:
                    case "ID_Tab_1_Panel_1_Button_7":
                        state.IsEnabled = IsDocumentExist();
                        break;
                    // Clash synchronisation also requires the document to carry clash data, so it
                    // stays disabled in a loaded model that has none.
                    case ClashSyncButton:
                        state.IsEnabled = IsClashExist();
                        break;
            }

            return state;
        }

        // Returning true for every tab name keeps the ribbon tab available whatever the document
        // state; only individual buttons are disabled.
        public override bool CanExecuteRibbonTab(string name)
        {
            return true;
        }

        // Reports help as handled for any command name without showing anything.
        public override bool TryShowCommandHelp(string name)
        {
            return true;
        }

        // Returns true only when a main document exists and is not clear. Any exception while
        // reading it is caught and treated as no document, so this check itself never throws.
        public static bool IsDocumentExist()
        {
            try
            {
                if (Autodesk.Navisworks.Api.Application.MainDocument == null || Autodesk.Navisworks.Api.Application.MainDocument.IsClear)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        // Applies the same checks as IsDocumentExist, plus a non-null clash object from the Clash
        // API's GetClash extension. Because of the short-circuit order, GetClash is only called on
        // a non-empty document.
        public static bool IsClashExist()
        {
            try
            {
                if (Autodesk.Navisworks.Api.Application.MainDocument == null || Autodesk.Navisworks.Api.Application.MainDocument.IsClear || Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument) == null)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
 
         // The null-conditional call turns the button into a no-op when NavisToEvvirel has no
         // internal instance.
         public void IssueTrackerRibbonExecute()
        {
            NavisToEvvirel.InternalInstance?.OnButtonActivate();
        }
 
        public void NewIssueRibbonExecute()
        {
            NavisToEvvirel.InternalInstance?.OnButtonNewIssue();
        }
 
    }
}
