/*
 * Builds a short text label for a script command.
 */
using System;
using System.Text.Json.Serialization;

namespace DorviLin
{
    public static class ScriptCommandExtensions
    {
        public static String ToString(this ScriptCommands.Command command)
        {
            // Only overlay-sheet commands append the sheet name and viewport index after the type;
            // every other type yields just its type name.
            if (command.type == ScriptCommands.Command.CommandType.OverlaySheet)
                return $"{command.type} {command.overlaySheet.sheetName} {command.overlaySheet.viewportIndex}";
            else
                return command.type.ToString();
        }
    }
}
