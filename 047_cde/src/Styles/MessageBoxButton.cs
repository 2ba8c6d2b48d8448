/*
 * Value describing one message box button: its caption, style, hotkey and the callback run when it
 * is chosen. Tetriary style and no hotkey are the defaults.
 */
using System;
using UnityEngine;

namespace Styles
{
    public struct MessageBoxButton
    {
        public const eButtonStyle DefaultStyle = eButtonStyle.Tetriary;
        public readonly string Caption;
        public readonly eButtonStyle ButtonStyle;
        public readonly KeyCode Hotkey;
        
        /// <summary>
        /// Action is the only field left writable, so it can be swapped after construction while
        /// the others stay fixed.
        /// </summary>
        public Action Action;

        public MessageBoxButton(string caption, Action action = null, eButtonStyle style = DefaultStyle, KeyCode hotkey = KeyCode.None)
        {
            Caption = caption;
            Action = action;
            ButtonStyle = style;
            Hotkey = hotkey;
        }
    }
}
