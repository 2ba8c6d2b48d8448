/*
 * Maps a Toggle5's on/off flag to state 1 or 0 for the multi-state base controller, and refreshes
 * on every toggle OnChanged.
 */
using ui5;
namespace ui6.styles
{
    public sealed class Toggle5StyleController6 : BaseMultiStateStyleController6
    {
        [UnityEngine.SerializeField] private Toggle5 stateProvider;

        #region BASE METHODS OVERRIDE

        protected override int State
        {
            get
            {
                return stateProvider.IsOn ? 1 : 0;
            }
        }

        protected override void AdditionalInit()
        {
            // Finds a Toggle5 on the same GameObject when none is assigned.
            if(stateProvider == null)
            {
                stateProvider = GetComponent<Toggle5>();
            }
            stateProvider.OnChanged += Refresh;
            base.AdditionalInit();
        }

        #endregion
    }
}
