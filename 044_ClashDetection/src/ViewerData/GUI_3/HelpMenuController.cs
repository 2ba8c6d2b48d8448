/*
 * Holds two help-menu elements. Refresh makes them interactable, and Initialize wires their clicks
 * to the shared ViewHelp and ViewRed actions.
 */
using System;
using ui.common;
using UnityEngine;
using aux;

namespace ViewerData.GUI_3
{

    [Serializable]
    public class HelpMenuController
    {
        [SerializeField]
        private ExpandableComboBox editMenuComboBox;
        [Space]
        [SerializeField]
        private Element Help;
        [SerializeField]
        private Element Red;

        public void Refresh()
        {
            Help.Interactable = true;
            Red.Interactable = true;
        }

        public void Initialize()
        {
            // Handlers are added with +=, so calling Initialize again would attach them a second
            // time.
            Help.clickCallback += UnityHelpersShared.ViewHelp;
            Red.clickCallback += UnityHelpersShared.ViewRed;
        }
    }



}
