/*
 * A radio group over an inspector-assigned list of items identified by ulong Id. Awake builds the
 * models from the items' Ids and hooks each item's action, and Repaint marks as selected every
 * item whose Id equals SelectedItem; a click can optionally select the clicked Id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public sealed class RadioGroup5 : RadioGroupBase5<ulong>
    {
        [SerializeField] private List<RadioGroupItem5> elements;
        [SerializeField] private bool reassignSiblingIndexesInAwake = true;

        [SerializeField] private bool doesSelectItemOnClick;

        #region CALLBACKS

        protected override void Awake()
        {
            base.Awake();

            // Null entries are skipped, so models can be shorter than elements.
            var array = new List<ulong>();
            foreach (var item in elements)
            {
                if (item == null)
                    continue;
                var id = item.Id;
                
                array.Add(id);

                Initialize(item);
            }

            this.models = array;

            if (reassignSiblingIndexesInAwake)
            {
                // Gives each element its list position as SiblingIndex.
                Rearrage();
            }
        }

        #endregion


        /// <summary>
        /// A linear search that returns the first element with a matching Id, or null if the list
        /// is missing, empty or has no match.
        /// </summary>
        public RadioGroupItem5 GetView(ulong id)
        {
            if (elements == null ||
                elements.Count == 0)
                return null;

            foreach (var x in elements)
            {
                if (x.Id == id)
                {
                    return x;
                }
            }

            return null;
        }

        protected override void OnActionHandler(ulong model)
        {
            if (doesSelectItemOnClick)
            {
                // The selection is set before base raises OnItemWasClicked, so click handlers
                // already see the new SelectedItem.
                SelectedItem = model;
            }

            base.OnActionHandler(model);
        }

        private void Rearrage()
        {
            for (int i = 0; i < elements.Count; i++)
            {
                elements[i].SiblingIndex.Value = i;
            }
        }

#region RADIO GROUP

        protected override void Repaint()
        {
            if (!UIHelper.IsVisible(Holder))
            {
                return;
            }

            foreach (var item in elements)
            {
                if (item == null)
                    continue;
                // SelectedItem starts at 0, so before any selection an item with Id 0 shows as
                // selected; items sharing an Id are selected together.
                item.IsSelected.Value = item.Id == SelectedItem;
            }
        }

#endregion
    }
}
