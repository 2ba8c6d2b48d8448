using aux;
using vim;

namespace info
{
    /// <summary>
    /// Specific editable info for multiple issues.
    /// Summary:
    ///- Has one of two states: multiple (write new value) and single (shows some value)
    /// </summary>
    public abstract class MultiEditInfoField<TData, TEditData, TEditResult> : BaseEditInfoField<TData, TEditData, TEditResult>
    {
        /// <summary>
        /// Value cast to int to set ApplyOrder. Abbreviation and stamp come first, so later fields
        /// act on the updated stamp.
        /// </summary>
        protected abstract InfoFieldsApplyOrder GetApplyOrder();
        
        /// <summary>
        /// Multi infos are applied in a order they are defined in which is arbitrary
        /// Ensure that Abbreviation and Stamp are applied first
        /// </summary>
        public int ApplyOrder { get; private set; }

        protected override void Init()
        {
            base.Init();
            // Captured once at init, so GetApplyOrder must not depend on state that changes later.
            ApplyOrder = (int)GetApplyOrder();
        }
    }
}
