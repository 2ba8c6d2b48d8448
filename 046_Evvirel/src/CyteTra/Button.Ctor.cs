// The constructor of Button, which the four ribbon buttons call; written from its callers, as its source is missing.
using System.Drawing;
using Inventor;

namespace CyteTra
{
    abstract partial class Button
    {
        /// <summary>
        /// Adds the button definition to Inventor's control definitions and routes its OnExecute
        /// to ButtonDefinition_OnExecute. Icons become IPictureDisp; a missing icon stays null.
        /// </summary>
        protected Button(string displayName, string internalName, CommandTypesEnum commandType, string clientId, string description, string tooltip, Icon standardIcon, Icon largeIcon, ButtonDisplayEnum buttonDisplayType)
        {
            object standardIconIPictureDisp = standardIcon != null ? PictureDispConverter.ToIPictureDisp(standardIcon) : null;
            object largeIconIPictureDisp = largeIcon != null ? PictureDispConverter.ToIPictureDisp(largeIcon) : null;

            m_buttonDefinition = m_inventorApplication.CommandManager.ControlDefinitions.AddButtonDefinition(displayName, internalName, commandType, clientId, description, tooltip, standardIconIPictureDisp, largeIconIPictureDisp, buttonDisplayType);
            m_buttonDefinition.Enabled = true;

            ButtonDefinition_OnExecuteEventDelegate = new ButtonDefinitionSink_OnExecuteEventHandler(ButtonDefinition_OnExecute);
            m_buttonDefinition.OnExecute += ButtonDefinition_OnExecuteEventDelegate;
        }
    }
}
