/*
 * Drop-down that gives filter presenters separate holders for spawning radio-group views and
 * custom views. It reports its own rect as a gesture blocker only while it is expanded.
 */
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ClashDetection
{
    public class CustomFilterDropdown : DropdownWithCanvas, IFilterRadioGroupHolder
    {
        [Header("CustomFilter Dropdown")]
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform radioGroupsHolder;
        [SerializeField] private RectTransform customContentHolder;

        public RectTransform RectTransform => dropdownRT;

        public FilterRadioGroupView SpawnRadioGroupView(FilterRadioGroupView prefab)
        {
            return prefab.Spawn(radioGroupsHolder);
        }

        public T SpawnCustomView<T>(T prefab) where T : Component
        {
            return prefab.Spawn(customContentHolder);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, and adds nothing while collapsed, so a
        /// closed drop-down blocks no gestures.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            if (Expanded)
            {
                list.Add(dropdownRT);
            }
        }
    }
}
