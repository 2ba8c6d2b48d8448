/*
 * Adds a bool extension that maps false to None and true to Checked; it never yields Mixed.
 */
using static HelperV5;
using UnityEngine;

namespace ui7
{
    public static class CheckboxHelper
    {
        public static CheckboxStatesEnum ToCheckboxStatesEnum(this bool value)
        {
            if(value == false)
            {
                return CheckboxStatesEnum.None;
            }

            return CheckboxStatesEnum.Checked;
        }
    }
}
