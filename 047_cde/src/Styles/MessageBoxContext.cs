/*
 * Builds the data a message box view needs from interruption view parameters: a header taken from
 * the icon type and window title, up to three buttons, and the native back handling. The two
 * IconType2HeaderType overloads map two separate icon enums onto the same header types, so either
 * source can feed a header. Unknown icon values are logged and fall back to a header of type None.
 */
using System;
using UnityEngine;
using async;

namespace Styles
{
    // Message box context consists of the structures used to create the message box view and style it
    public struct MessageBoxContext
    {
        /// <summary>
        /// These fields are nullable so a view can tell an absent header or button apart from a
        /// default one.
        /// </summary>
        public MessageBoxHeader? HeaderContext;
        public MessageBoxButton? Button1;
        public MessageBoxButton? Button2;
        public MessageBoxButton? Button3;
        /// <summary>
        /// FromViewParams never fills Button4, so it stays null unless it is set afterwards.
        /// </summary>
        public MessageBoxButton? Button4;
        public Action NativeBackAction;
        public bool CloseOnNativeBack;
        
        public static MessageBoxContext FromViewParams(InterruptionViewParams viewParams)
        {
            var context = new MessageBoxContext()
            {
                HeaderContext = new MessageBoxHeader(IconType2HeaderType(viewParams.iconType), viewParams.WindowTitle),
            };

            // A button is added only when its reaction is set, so a title with no reaction
            // produces no button. Slots are not compacted: if reaction 1 is missing and reaction 2
            // is set, Button1 stays null and Button2 is filled.
            if (viewParams.DecisionReaction1 != null)
            {
                // Every button built here gets the Tetriary style, whatever the parameters
                // contain.
                context.Button1 = new MessageBoxButton(viewParams.DecisionTitle1, viewParams.DecisionReaction1, eButtonStyle.Tetriary, viewParams.DecisionHotkey1);
            }

            if (viewParams.DecisionReaction2 != null)
            {
                context.Button2 =
                    new MessageBoxButton(viewParams.DecisionTitle2, viewParams.DecisionReaction2, eButtonStyle.Tetriary, viewParams.DecisionHotkey2);
            }

            if (viewParams.DecisionReaction3 != null)
            {
                context.Button3 =
                    new MessageBoxButton(viewParams.DecisionTitle3, viewParams.DecisionReaction3, eButtonStyle.Tetriary, viewParams.DecisionHotkey3);
            }

            context.NativeBackAction = viewParams.NativeBackAction;
            context.CloseOnNativeBack = viewParams.CloseOnNativeBack;
            return context;
        }

        public static eMessageBoxHeaderType IconType2HeaderType(IconTypeEnum type)
        {
            switch (type)
            {
                case IconTypeEnum.Information:
                    return eMessageBoxHeaderType.Info;
                case IconTypeEnum.Error:
                    return eMessageBoxHeaderType.Error;
                case IconTypeEnum.Warning:
                    return eMessageBoxHeaderType.Warning;
                case IconTypeEnum.Confirmation:
                    return eMessageBoxHeaderType.Confirmation;
                case IconTypeEnum.Success:
                    return eMessageBoxHeaderType.Success;
                case IconTypeEnum.None:
                    return eMessageBoxHeaderType.None;
                // Any value outside the listed cases logs an error and gives a header of type
                // None, which the style asset draws with the default color and no icon.
                default:
                    Debug.LogError($"Unhandled icon type: {type}");
                    return eMessageBoxHeaderType.None;
            }
        }
        
        public static eMessageBoxHeaderType IconType2HeaderType(vim.AppOp.IconTypeEnum type)
        {
            switch (type)
            {
                case vim.AppOp.IconTypeEnum.Information:
                    return eMessageBoxHeaderType.Info;
                case vim.AppOp.IconTypeEnum.Error:
                    return eMessageBoxHeaderType.Error;
                case vim.AppOp.IconTypeEnum.Warning:
                    return eMessageBoxHeaderType.Warning;
                case vim.AppOp.IconTypeEnum.Confirmation:
                    return eMessageBoxHeaderType.Confirmation;
                case vim.AppOp.IconTypeEnum.Success:
                    return eMessageBoxHeaderType.Success;
                case vim.AppOp.IconTypeEnum.None:
                    return eMessageBoxHeaderType.None;
                default:
                    Debug.LogError($"Unhandled icon type: {type}");
                    return eMessageBoxHeaderType.None;
            }
        }
    }
}
