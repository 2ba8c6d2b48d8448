/*
 * Derives the style state from a MultiStateButton6: the state index is read from the button's
 * stateProp on every access, and each change of that property calls Refresh.
 */
using UnityEngine;

namespace ui6.styles
{
    public class MultiStateButtonStyleController6 : BaseMultiStateStyleController6
    {
        [SerializeField] private MultiStateButton6 thisToggle;

        #region BASE METHODS OVERRIDE

        protected override void AdditionalInit()
        {
            base.AdditionalInit();
            thisToggle.stateProp.OnChanged += (state) =>
            {
                Refresh();
            };
        }

        #endregion
      
        #region OVERRIDE PROPERTIES

        protected override int State
        {
            get
            {
                // The value is not cached, so Refresh always sees the button's current state.
                return thisToggle.stateProp.Value;
            }
        }
        #endregion
    }
}
