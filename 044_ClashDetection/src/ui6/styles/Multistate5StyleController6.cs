/*
 * Uses the state index of a MultiState5 to pick the style set, repainting whenever that component
 * reports a change.
 */
using ui5;
using UnityEngine;

namespace ui6.styles
{
    public sealed class Multistate5StyleController6 : BaseMultiStateStyleController6
    {
        [SerializeField]
        private MultiState5 holder;

        protected override int State => holder.State;

        protected override void AdditionalInit()
        {
            // Any inspector-assigned holder is replaced by the one found on this GameObject.
            holder = GetComponent<MultiState5>();
            holder.OnChanged += Refresh;
            
            base.AdditionalInit();
        }
    }
}
