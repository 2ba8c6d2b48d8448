/*
 * A radio group item whose model is its serialized ulong Id, which defaults to ulong.MaxValue.
 * Setting Model requests a repaint only when the value changes, and Repaint draws nothing.
 */
#region USINGS

using UnityEngine;

#endregion

namespace ui5
{
    public class RadioGroupItem5 : BaseRadioGroupItem5<ulong>
    {
        [SerializeField] private ulong _id = ulong.MaxValue;

        #region PROPERTIES

        public ulong Id => _id;

        public override ulong Model
        {
            get { return _id; }
            set
            {
                if (_id == value)
                    return;
                _id = value;
                FireRepaintRequest();
            }
        }

        #endregion

        protected override void Repaint(ulong model)
        {
        }
    }
}
